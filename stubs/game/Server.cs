// The game stand-in's dedicated server mode ("serverdedicated"): it reads its session's
// networkconfig.cfg (svname, svpassword, maxplayers, activatemap lines) and the players in the
// session folder's players.txt (name,team,kills,deaths,ping,ip,hwid a line, read again when it
// changes), answers GameSpy "\status\" queries on UDP <port> of every address, and serves the
// Seltavo admin panel API on 127.0.0.1 at the [AdminPanel] Port and Password of
// plugins\igi2_unified.ini. Panel commands change its own player, chat, ban and map state. It
// runs until killed, or until the console command "quit".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs.Game
{
    public sealed class Server
    {
        private sealed class Player
        {
            public int Id, Team, Kills, Deaths, Ping;
            public string Name, Address, Hwid;
            public bool Muted;
        }

        private readonly object gate = new object();
        private readonly List<Player> players = new List<Player>();
        private readonly List<int> rotation = new List<int>();
        private readonly HashSet<int> active = new HashSet<int>();
        private readonly List<object> chat = new List<object>();
        private readonly List<object> bans = new List<object>();
        private readonly List<object> console = new List<object>();
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly DateTime started = DateTime.UtcNow;
        private string name = "IGI 2 server", password = "", panelPassword;
        private int port, maxPlayers = 16, map, panelPort, lastId;
        private string roster;
        private HashSet<string> seen = new HashSet<string>();
        private volatile bool stopping;

        public static int Run(string[] args)
        {
            var server = new Server();
            server.Read(args);
            return server.Serve();
        }

        private static string Argument(string[] args, string prefix)
        {
            foreach (var arg in args)
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && arg.Length > prefix.Length) return arg.Substring(prefix.Length);
            return null;
        }

        private void Read(string[] args)
        {
            port = int.Parse(Argument(args, "port") ?? "26001", CultureInfo.InvariantCulture);
            map = int.Parse(Argument(args, "level") ?? "1", CultureInfo.InvariantCulture);
            string session = Argument(args, "sessiondir") ?? ".";
            string config = Path.Combine(session, "networkconfig.cfg");
            if (File.Exists(config))
                foreach (var line in File.ReadAllLines(config))
                {
                    var m = Regex.Match(line, @"^\s*lo\s+(\w+)\s*\(?\s*(?:""([^""]*)""|(-?\d+))");
                    if (!m.Success) continue;
                    string key = m.Groups[1].Value.ToLowerInvariant(), text = m.Groups[2].Value, number = m.Groups[3].Value;
                    if (key == "svname") name = text;
                    else if (key == "svpassword") password = text;
                    else if (key == "maxplayers" && number.Length > 0) maxPlayers = int.Parse(number, CultureInfo.InvariantCulture);
                    else if (key == "activatemap" && number.Length > 0) { rotation.Add(int.Parse(number, CultureInfo.InvariantCulture)); active.Add(rotation[rotation.Count - 1]); }
                }
            roster = Path.Combine(session, "players.txt");
            Roster();
            string ini = Path.Combine("plugins", "igi2_unified.ini");
            string section = "";
            if (File.Exists(ini))
                foreach (var line in File.ReadAllLines(ini))
                {
                    string text = line.Split(';')[0].Trim();
                    if (text.StartsWith("[")) { section = text.Trim('[', ']'); continue; }
                    int eq = text.IndexOf('=');
                    if (eq < 0 || !section.Equals("AdminPanel", StringComparison.OrdinalIgnoreCase)) continue;
                    string key = text.Substring(0, eq).Trim(), value = text.Substring(eq + 1).Trim();
                    if (key.Equals("Port", StringComparison.OrdinalIgnoreCase)) panelPort = int.Parse(value, CultureInfo.InvariantCulture);
                    else if (key.Equals("Password", StringComparison.OrdinalIgnoreCase)) panelPassword = value;
                }
        }

        // players.txt read again: a name it gains is a player joining, a name it loses one leaving.
        private void Roster()
        {
            string[] lines;
            try { lines = File.Exists(roster) ? File.ReadAllLines(roster) : new string[0]; }
            catch (IOException) { return; }
            var listed = lines.Select(line => line.Split(',')).Where(f => f.Length >= 7).ToList();
            var names = new HashSet<string>(listed.Select(f => f[0]));
            lock (gate)
            {
                players.RemoveAll(p => seen.Contains(p.Name) && !names.Contains(p.Name));
                foreach (var f in listed.Where(f => !seen.Contains(f[0])))
                    players.Add(new Player
                    {
                        Id = ++lastId, Name = f[0], Team = int.Parse(f[1]), Kills = int.Parse(f[2]), Deaths = int.Parse(f[3]),
                        Ping = int.Parse(f[4]), Address = f[5], Hwid = f[6]
                    });
            }
            seen = names;
        }

        private int Serve()
        {
            // On every address of the machine, as the game does: the launcher asks an own server by
            // the machine's own address.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            new Thread(() => Status(udp)) { IsBackground = true }.Start();
            HttpListener panel = null;
            if (panelPort > 0 && !string.IsNullOrEmpty(panelPassword))
            {
                panel = new HttpListener();
                panel.Prefixes.Add("http://127.0.0.1:" + panelPort + "/");
                panel.Start();
                new Thread(() => Panel(panel)) { IsBackground = true }.Start();
            }
            while (!stopping)
            {
                Thread.Sleep(100);
                Roster();
            }
            udp.Close();
            if (panel != null) panel.Stop();
            return 0;
        }

        // One status reply in one packet, as the game sends a small one.
        private void Status(UdpClient udp)
        {
            while (!stopping)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] query;
                try { query = udp.Receive(ref from); }
                catch (Exception) { return; }
                if (Encoding.ASCII.GetString(query).IndexOf("\\status\\", StringComparison.Ordinal) < 0) continue;
                var reply = new StringBuilder();
                lock (gate)
                {
                    reply.Append("\\gamename\\projectigi2r\\gamever\\1.2\\hostname\\").Append(name).Append("\\hostport\\").Append(port)
                        .Append("\\mapname\\").Append(MapName(map)).Append("\\gametype\\ctf\\numplayers\\").Append(players.Count)
                        .Append("\\maxplayers\\").Append(maxPlayers).Append("\\password\\").Append(password.Length > 0 ? 1 : 0);
                    for (int i = 0; i < players.Count; i++)
                        reply.Append("\\player_").Append(i).Append('\\').Append(players[i].Name).Append("\\team_").Append(i).Append('\\').Append(players[i].Team)
                            .Append("\\frags_").Append(i).Append('\\').Append(players[i].Kills).Append("\\deaths_").Append(i).Append('\\').Append(players[i].Deaths)
                            .Append("\\ping_").Append(i).Append('\\').Append(players[i].Ping);
                }
                reply.Append("\\final\\\\queryid\\1.1");
                byte[] data = Encoding.GetEncoding(1252).GetBytes(reply.ToString());
                udp.Send(data, data.Length, from);
            }
        }

        private static string MapName(int id) { return "Map " + id.ToString(CultureInfo.InvariantCulture); }

        private void Panel(HttpListener listener)
        {
            while (!stopping)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var form = new Dictionary<string, string>();
                foreach (var pair in (context.Request.HttpMethod == "GET" ? context.Request.Url.Query.TrimStart('?') : body).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) form[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                var cookie = context.Request.Cookies["nxs"];
                bool known;
                lock (gate) known = cookie != null && sessions.Contains(cookie.Value);
                string path = context.Request.Url.AbsolutePath;
                object answer;
                if (path == "/api/login")
                {
                    string got;
                    bool right = form.TryGetValue("password", out got) && got == panelPassword;
                    if (right)
                    {
                        string session = Guid.NewGuid().ToString("N");
                        lock (gate) sessions.Add(session);
                        context.Response.Headers.Add("Set-Cookie", "nxs=" + session + "; Path=/; HttpOnly");
                        answer = new Dictionary<string, object> { { "ok", true } };
                    }
                    else answer = new Dictionary<string, object> { { "ok", false }, { "msg", "Wrong password." } };
                }
                else if (!known) { Send(context, 401, new Dictionary<string, object> { { "ok", false } }); continue; }
                else if (path == "/api/logout") { lock (gate) sessions.Remove(cookie.Value); answer = new Dictionary<string, object> { { "ok", true } }; }
                else if (path == "/api/state") answer = State();
                else if (path == "/api/console") answer = Console(form);
                else if (path == "/api/cmd") answer = Command(form);
                else { Send(context, 404, new Dictionary<string, object> { { "ok", false } }); continue; }
                Send(context, 200, answer);
            }
        }

        private void Send(HttpListenerContext context, int status, object answer)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private object State()
        {
            lock (gate)
            {
                int at = rotation.IndexOf(map);
                return new Dictionary<string, object>
                {
                    { "server", new Dictionary<string, object> { { "map", map }, { "uptime", (int)(DateTime.UtcNow - started).TotalSeconds } } },
                    { "next", rotation.Count == 0 ? map : rotation[(at + 1) % rotation.Count] },
                    { "settings", new Dictionary<string, object> { { "maxplayers", maxPlayers } } },
                    { "players", players.Select(p => new Dictionary<string, object> {
                        { "id", p.Id }, { "name", p.Name }, { "team", p.Team }, { "ping", p.Ping }, { "kills", p.Kills }, { "deaths", p.Deaths },
                        { "alive", true }, { "muted", p.Muted }, { "ip", p.Address }, { "hwid", p.Hwid.Length > 8 ? p.Hwid.Substring(0, 8) : p.Hwid }, { "hwfull", p.Hwid } }).ToList() },
                    { "rotation", rotation.Select(id => new Dictionary<string, object> { { "id", id }, { "name", MapName(id) }, { "active", active.Contains(id) } }).ToList() },
                    { "chat", chat.ToList() },
                    { "bans", bans.ToList() }
                };
            }
        }

        private object Console(Dictionary<string, string> form)
        {
            int since;
            int.TryParse(form.ContainsKey("since") ? form["since"] : "0", out since);
            lock (gate)
                return new Dictionary<string, object> { { "seq", console.Count }, { "l", console.Skip(Math.Max(0, since)).ToList() } };
        }

        private object Command(Dictionary<string, string> form)
        {
            string action = Field(form, "a");
            lock (gate)
            {
                int id;
                int.TryParse(Field(form, "id"), out id);
                var player = players.FirstOrDefault(p => p.Id == id);
                int value;
                int.TryParse(Field(form, "v"), out value);
                switch (action)
                {
                    case "say": chat.Add(new Dictionary<string, object> { { "team", -1 }, { "name", "Admin" }, { "text", Field(form, "text") } }); break;
                    case "console":
                        string line = Field(form, "text");
                        console.Add(new Dictionary<string, object> { { "n", console.Count + 1 }, { "k", "in" }, { "m", line } });
                        if (line == "quit") stopping = true;
                        break;
                    case "next": map = rotation.Count == 0 ? map : rotation[(rotation.IndexOf(map) + 1) % rotation.Count]; break;
                    case "restart": foreach (var p in players) { p.Kills = 0; p.Deaths = 0; } break;
                    case "map":
                        if (!rotation.Contains(value)) return Refuse("No map " + value + ".");
                        map = value;
                        break;
                    case "rot":
                        if (!rotation.Contains(value)) rotation.Add(value);
                        if (Field(form, "on") == "1") active.Add(value); else active.Remove(value);
                        break;
                    case "mute":
                    case "kick":
                    case "ban":
                    case "hwban":
                        if (player == null) return Refuse("No player " + id + ".");
                        if (action == "mute") { player.Muted = value == 1; break; }
                        players.Remove(player);
                        if (action != "kick")
                            bans.Add(new Dictionary<string, object> { { "ip", action == "ban" ? player.Address : player.Hwid }, { "name", player.Name }, { "reason", Field(form, "reason") }, { "until", 0 } });
                        break;
                    default: return Refuse("Unknown command " + action + ".");
                }
            }
            return new Dictionary<string, object> { { "ok", true } };
        }

        private static object Refuse(string message) { return new Dictionary<string, object> { { "ok", false }, { "msg", message } }; }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : "";
        }
    }
}
