// Stand-in for the crash report receiver: takes a POSTed zip, keeps it, and answers with the
// report's number. A body that is not a zip, or larger than MaxBytes, is refused.
using System.Collections.Generic;
using System.Net;

namespace Stubs
{
    public sealed class ReportReceiver : HttpService
    {
        public readonly List<byte[]> Reports = new List<byte[]>();
        public int MaxBytes = 16 * 1024 * 1024;

        public ReportReceiver(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            if (context.Request.HttpMethod != "POST" || body.Length < 4 || body[0] != 'P' || body[1] != 'K') { Answer(context, 400, "not a zip"); return; }
            if (body.Length > MaxBytes) { Answer(context, 413, "too large"); return; }
            Reports.Add(body);
            Answer(context, 200, Reports.Count.ToString());
        }
    }
}
