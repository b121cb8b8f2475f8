// Stand-in for the country and public-address service and the flag pictures. GET / answers the
// caller's public address (PublicAddress when set, else the address the request came from) and
// its country; GET /<address> answers that address's country from the Countries table, first
// matching range wins; GET /<CODE>/flat/64.png serves <CODE>.png from the flags folder.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Stubs
{
    public sealed class GeoService : HttpService
    {
        // First address of a range, last address, country code.
        public readonly List<string[]> Countries = new List<string[]>();
        public string PublicAddress;
        public int Lookups;
        private readonly string flags;

        public GeoService(int port, string flags) : base(port) { this.flags = flags; }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string[] parts = path.Split('/');
            if (parts.Length == 3 && parts[2] == "64.png")
            {
                string file = Path.Combine(flags, parts[0] + ".png");
                if (parts[0].Length == 2 && File.Exists(file)) Answer(context, 200, "image/png", File.ReadAllBytes(file));
                else Answer(context, 404, "no flag");
                return;
            }
            string address = path.Length > 0 ? path : PublicAddress ?? context.Request.RemoteEndPoint.Address.ToString();
            IPAddress parsed;
            if (!IPAddress.TryParse(address, out parsed)) { Answer(context, 400, "{\"error\":\"not an address\"}"); return; }
            Lookups++;
            string country = null;
            foreach (var range in Countries)
                if (Number(range[0]) <= Number(address) && Number(address) <= Number(range[1])) { country = range[2]; break; }
            Answer(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"ip\":\"" + address + "\"" + (country != null ? ",\"country\":\"" + country + "\"" : "") + "}"));
        }

        private static uint Number(string address)
        {
            byte[] b = IPAddress.Parse(address).GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
    }
}
