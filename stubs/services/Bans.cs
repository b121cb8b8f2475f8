// Stand-in for the Seltavo global hardware ban list: POST api/add and api/remove with a JSON body
// {token, hash[, reason]}. Only a staff token it knows may change the list; the answer is
// {"ok": true} or an error status with {"error": reason}.
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class BanList : HttpService
    {
        public readonly HashSet<string> StaffTokens = new HashSet<string>();
        // Hardware hash -> reason.
        public readonly Dictionary<string, string> Banned = new Dictionary<string, string>();

        public BanList(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            var request = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string token = request != null && request.ContainsKey("token") ? request["token"] as string : null;
            string hash = request != null && request.ContainsKey("hash") ? request["hash"] as string : null;
            if (token == null || !StaffTokens.Contains(token)) { Refuse(context, 403, "not a staff token"); return; }
            if (string.IsNullOrEmpty(hash) || hash.Length < 16) { Refuse(context, 400, "no hardware hash"); return; }
            if (path == "api/add") Banned[hash] = request.ContainsKey("reason") ? request["reason"] as string : "";
            else if (path == "api/remove") { if (!Banned.Remove(hash)) { Refuse(context, 404, "not banned"); return; } }
            else { Refuse(context, 404, "unknown call"); return; }
            Answer(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
        }

        private static void Refuse(HttpListenerContext context, int status, string reason)
        {
            Answer(context, status, "application/json", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"" + reason + "\"}"));
        }
    }
}
