/*
 * Talks to a server's web panel over HTTP with JSON answers. Login stores the session cookie the
 * panel sets, and Send attaches it to every later request. Send is the one path to the network: it
 * maps HTTP errors and lost connections to PanelException, and on 401 it clears the session, so
 * LoggedIn turns false. The Json helpers read the loosely typed JavaScriptSerializer output with
 * fallbacks. PanelState.Parse uses them to build one snapshot from /api/state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    // The answers are plain text and small, so this is plain blocking I/O on whichever thread asks.
    public sealed class PanelException : Exception
    {
        /// <summary>
        /// The failures Send catches, and answers Json.Object cannot read, surface as this type,
        /// with a message that can be shown as it stands.
        /// </summary>
        public PanelException(string message) : base(message) { }
    }

    public sealed class PanelClient
    {
        public const int DefaultPort = 26180;

        public readonly string Host;
        public readonly int Port;
        /// <summary>
        /// Send reads this for each request, for both the response and the read/write timeouts, so
        /// a change takes effect on the next call.
        /// </summary>
        public int TimeoutMs = 4000;

        /// <summary>
        /// Holds the 32 hex digits taken from Set-Cookie. Null means not logged in. It is cleared
        /// by Logout and by any 401 answer.
        /// </summary>
        private string session;

        public PanelClient(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public bool LoggedIn { get { return session != null; } }
        public string Address { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }

        public void Login(string password)
        {
            string back;
            // A null password is sent as an empty one. Because Send still attaches any earlier
            // session, a refused login leaves that session in place unless the panel answered 401.
            var answer = Json.Object(Send("POST", "/api/login", "password=" + Uri.EscapeDataString(password ?? ""), out back));
            if (!Json.Bool(answer, "ok")) throw new PanelException(Json.Text(answer, "msg", "The panel refused the password."));
            // Even an answer with "ok" set counts as a failure when no well formed nxs cookie came
            // back with it.
            if (back == null) throw new PanelException("The panel gave no session.");
            session = back;
        }

        // One call that takes the board, the map and the logbook together, so a frame that draws any
        // of them never draws it against numbers taken a moment earlier.
        public PanelState State()
        {
            // Throws PanelException when the body is not a JSON object.
            return PanelState.Parse(Get("/api/state"));
        }

        public string Get(string path)
        {
            string unused;
            // The raw body is returned, and any cookie in the answer is dropped.
            return Send("GET", path, null, out unused);
        }

        public List<ConsoleLine> Console(int since, out int last)
        {
            string unused;
            var answer = Json.Object(Send("GET", "/api/console?since=" + since.ToString(CultureInfo.InvariantCulture), null, out unused));
            // When "seq" is missing, last falls back to since, so the caller can pass it straight
            // back. A call with since 40 that gets seq 45 sets last to 45, and one with no seq
            // leaves it at 40.
            last = Json.Int(answer, "seq", since);
            var lines = new List<ConsoleLine>();
            foreach (var line in Json.Objects(answer, "l"))
            {
                lines.Add(new ConsoleLine
                {
                    Number = Json.Int(line, "n", 0),
                    Kind = Json.Text(line, "k", ""),
                    Text = Json.Text(line, "m", "")
                });
            }
            return lines;
        }

        public void Command(params string[] fields)
        {
            // An odd count throws before any request is made. With no fields, an empty body is
            // posted.
            if (fields.Length % 2 != 0) throw new ArgumentException("fields come in name, value pairs");
            var form = new StringBuilder();
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                if (form.Length > 0) form.Append('&');
                // Only the values are escaped, and the names go in as they stand. Command("a",
                // "kick", "id", "7") posts "a=kick&id=7".
                form.Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
            }
            string unused;
            var answer = Json.Object(Send("POST", "/api/cmd", form.ToString(), out unused));
            if (!Json.Bool(answer, "ok")) throw new PanelException(Json.Text(answer, "msg", "The panel did not take the command."));
        }

        public void Logout()
        {
            if (session == null) return;
            // Any panel error is ignored, so the local session is always dropped.
            try { string unused; Send("POST", "/api/logout", "", out unused); }
            catch (PanelException) { }
            session = null;
        }

        /// <summary>
        /// Sends one request to plain http on Address. The cookie is set only on a successful
        /// answer, and a null body means no body at all. An empty body, as Logout sends, still goes
        /// out with Content-Length 0.
        /// </summary>
        private string Send(string method, string path, string body, out string cookie)
        {
            cookie = null;
            var request = (HttpWebRequest)WebRequest.Create("http://" + Address + path);
            request.Method = method;
            // A null Proxy sends the request straight to the panel, without the system proxy.
            request.Proxy = null;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            // With no keep-alive, every call opens its own connection. Turning off Expect:
            // 100-continue makes a POST send its body with the headers rather than wait for the
            // server's go-ahead.
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.UserAgent = "JalsaNex";
            if (session != null) request.Headers[HttpRequestHeader.Cookie] = "nxs=" + session;
            try
            {
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Every successful answer is searched for the cookie, but only Login keeps it.
                    cookie = SessionCookie(response.Headers["Set-Cookie"]);
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
                }
            }
            catch (WebException exception)
            {
                var refused = exception.Response as HttpWebResponse;
                if (refused != null)
                {
                    int status = (int)refused.StatusCode;
                    // The error response is closed before throwing, so its connection is not left
                    // open.
                    refused.Close();
                    if (status == 401) { session = null; throw new PanelException("The panel asks to log in again."); }
                    if (status == 429) throw new PanelException("Too many wrong passwords. Wait a minute.");
                    if (status == 503) throw new PanelException("The server is still starting.");
                    throw new PanelException("The panel answered " + status + ".");
                }
                // No response at all, as with a timeout or a refused connection, ends up here.
                throw new PanelException("No answer from the panel at " + Address + ".");
            }
            catch (IOException)
            {
                // An IOException while writing the body or reading the answer is reported the same
                // way as no answer.
                throw new PanelException("No answer from the panel at " + Address + ".");
            }
        }

        // The session is "nxs=" followed by 32 hex digits, so the return trip can carry it verbatim.
        private static string SessionCookie(string header)
        {
            // Only the first "nxs=" in the header is looked at.
            if (string.IsNullOrEmpty(header)) return null;
            int start = header.IndexOf("nxs=", StringComparison.Ordinal);
            if (start < 0) return null;
            start += 4;
            int end = start;
            while (end < header.Length && Uri.IsHexDigit(header[end])) end++;
            // The run of hex digits must be exactly 32 long. A value of 31 or 33 hex digits gives
            // null, and so does "nxs=" followed by no digits.
            return end - start == 32 ? header.Substring(start, 32) : null;
        }
    }

    public sealed class ConsoleLine
    {
        public int Number;
        public string Kind;
        public string Text;
    }

    public sealed class PanelPlayer
    {
        public int Id;
        public string Name;
        public int Team;
        public int Ping;
        public int Kills;
        public int Deaths;
        public int Money;
        public bool Alive;
        public bool Muted;
        public string Hwid = "";
        public string HwFull = "";
        public string Address;
        public int Strikes;
        public bool HwBanned;
        public bool Vpn;
    }

    public sealed class PanelMap
    {
        public int Id;
        public string Name;
        public string Folder;
        public bool Active;
    }

    public sealed class PanelChat
    {
        public int Team;
        public string Name;
        public string Text;
    }

    public sealed class PanelBan
    {
        public string Address;
        public string Name;
        public string Reason;
        public long Until;
    }

    /// <summary>
    /// A snapshot of one /api/state answer. Parse fills its lists once, and the fields keep their
    /// defaults for anything the answer leaves out.
    /// </summary>
    public sealed class PanelState
    {
        public int Map;
        public long Uptime;
        public int NextMap;
        public int MaxPlayers;
        public bool FreeSpawns;
        public bool UnlimitedMoney;
        public bool AllGuns;
        public bool PersistentAccessories;
        public bool BlockVpn;
        public bool RequiresSeltavo;
        public bool VpnReady;
        public int VpnRanges;
        public int HwGlobal;
        public readonly List<PanelPlayer> Players = new List<PanelPlayer>();
        public readonly List<PanelMap> Rotation = new List<PanelMap>();
        public readonly List<PanelChat> Chat = new List<PanelChat>();
        public readonly List<string> Events = new List<string>();
        public readonly List<PanelBan> Bans = new List<PanelBan>();
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static PanelState Parse(string json)
        {
            var answer = Json.Object(json);
            var state = new PanelState();
            // Child gives an empty dictionary when "server" is missing, so Map and Uptime then
            // fall back to 0.
            var server = Json.Child(answer, "server");
            state.Map = Json.Int(server, "map", 0);
            // Uptime is long, but it goes through Json.Int, so it is clamped to int range. Until
            // below is read the same way.
            state.Uptime = Json.Int(server, "uptime", 0);
            state.NextMap = Json.Int(answer, "next", 0);
            state.FreeSpawns = Json.Bool(answer, "free");
            state.UnlimitedMoney = Json.Bool(answer, "unlimited");
            state.AllGuns = Json.Bool(answer, "allguns");
            state.PersistentAccessories = Json.Bool(answer, "persist");
            state.BlockVpn = Json.Bool(answer, "blockvpn");
            state.RequiresSeltavo = Json.Bool(answer, "reqneonix");
            state.VpnReady = Json.Bool(answer, "vpnready");
            state.VpnRanges = Json.Int(answer, "vpnranges", 0);
            state.HwGlobal = Json.Int(answer, "hwglobal", 0);
            foreach (var player in Json.Objects(answer, "players"))
            {
                state.Players.Add(new PanelPlayer
                {
                    Id = Json.Int(player, "id", 0),
                    Name = Json.Text(player, "name", ""),
                    Team = Json.Int(player, "team", -1),
                    Ping = Json.Int(player, "ping", 0),
                    Kills = Json.Int(player, "kills", 0),
                    Deaths = Json.Int(player, "deaths", 0),
                    Money = Json.Int(player, "money", 0),
                    Alive = Json.Bool(player, "alive"),
                    Muted = Json.Bool(player, "muted"),
                    Address = Json.Text(player, "ip", ""),
                    Strikes = Json.Int(player, "strikes", 0),
                    Hwid = Json.Text(player, "hwid", ""),
                    HwFull = Json.Text(player, "hwfull", ""),
                    HwBanned = Json.Bool(player, "hwbanned"),
                    Vpn = Json.Bool(player, "vpn")
                });
            }
            foreach (var map in Json.Objects(answer, "rotation"))
            {
                state.Rotation.Add(new PanelMap { Id = Json.Int(map, "id", 0), Name = Json.Text(map, "name", ""), Folder = Json.Text(map, "folder", ""), Active = Json.Bool(map, "active") });
            }
            foreach (var line in Json.Objects(answer, "chat"))
            {
                state.Chat.Add(new PanelChat { Team = Json.Int(line, "team", -1), Name = Json.Text(line, "name", ""), Text = Json.Text(line, "text", "") });
            }
            foreach (var line in Json.Objects(answer, "log")) state.Events.Add(Json.Text(line, "m", ""));
            foreach (var ban in Json.Objects(answer, "bans"))
            {
                state.Bans.Add(new PanelBan { Address = Json.Text(ban, "ip", ""), Name = Json.Text(ban, "name", ""), Reason = Json.Text(ban, "reason", ""), Until = Json.Int(ban, "until", 0) });
            }
            foreach (var setting in Json.Child(answer, "settings"))
            {
                // Only values the serializer produced as int are kept. Booleans, strings and
                // numbers it produced as long or decimal are skipped.
                if (setting.Value is int) state.Settings[setting.Key] = (int)setting.Value;
            }
            int capacity;
            // The Settings dictionary ignores case, so "MaxPlayers" is found too. MaxPlayers is 0
            // when the key is absent.
            state.MaxPlayers = state.Settings.TryGetValue("maxplayers", out capacity) ? capacity : 0;
            return state;
        }
    }

    internal static class Json
    {
        public static Dictionary<string, object> Object(string text)
        {
            try
            {
                // The length limit is raised to 8 MiB for this parser.
                var parser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                var answer = parser.DeserializeObject(text) as Dictionary<string, object>;
                // A top-level array or scalar does not come back as a Dictionary, so it also ends
                // in PanelException.
                if (answer != null) return answer;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            throw new PanelException("The panel's answer could not be read.");
        }

        public static Dictionary<string, object> Child(Dictionary<string, object> parent, string key)
        {
            object value;
            var child = parent.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
            // A missing key or a value that is not an object gives a fresh empty dictionary, so
            // the lookups that follow fall back without null checks.
            return child ?? new Dictionary<string, object>();
        }

        public static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> parent, string key)
        {
            object value;
            var array = parent.TryGetValue(key, out value) ? value as IEnumerable : null;
            if (array == null) yield break;
            // A string is IEnumerable over its characters, so it is turned away here rather than
            // walked. Items that are not objects are skipped. The iterator runs only when it is
            // enumerated.
            if (value is string) yield break;
            foreach (var item in array)
            {
                var entry = item as Dictionary<string, object>;
                if (entry != null) yield return entry;
            }
        }

        public static int Int(Dictionary<string, object> parent, string key, int fallback)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return fallback;
            if (value is int) return (int)value;
            // Numbers off the wire are dynamic, and the choice between int, long and decimal is the
            // serializer's, so the larger ones are clamped into range.
            if (value is long) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)value));
            // A cast from decimal truncates toward zero, so 2.7 becomes 2, while 3000000000 as a
            // long clamps to int.MaxValue. Strings such as "5" get the fallback.
            if (value is decimal) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (decimal)value));
            return fallback;
        }

        public static bool Bool(Dictionary<string, object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            // Numbers count as true when nonzero after Int. 0.4 truncates to 0 and reads as false,
            // and a string such as "true" falls back to 0, so it reads as false too.
            return Int(parent, key, 0) != 0;
        }

        public static string Text(Dictionary<string, object> parent, string key, string fallback)
        {
            object value;
            // A value that is not a string, whether a number, a bool or null, gives the fallback.
            return parent.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }
    }
}
