// Stand-in for the update server, the market and the graphics fix download: serves the files of
// one folder over HTTP, as a static web host does.
using System.IO;
using System.Net;

namespace Stubs
{
    public sealed class FileServer : HttpService
    {
        private readonly string folder;

        public FileServer(int port, string folder) : base(port) { this.folder = Path.GetFullPath(folder); }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            string path = Path.GetFullPath(Path.Combine(folder, WebUtility.UrlDecode(context.Request.Url.AbsolutePath).TrimStart('/')));
            if (!path.StartsWith(folder) || !File.Exists(path)) { Answer(context, 404, "not found"); return; }
            Answer(context, 200, "application/octet-stream", File.ReadAllBytes(path));
        }
    }
}
