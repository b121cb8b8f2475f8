using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
	// What the player asked the launcher to host. The hosted level itself is not here:
	// it is whatever the config file lists.
	public sealed class ServerSettings
	{
		public const int MaxNameLength = 40;

		public string Name = "IGI 2 server";
		public string Password = "";        // empty = no password
		public int Port = Game.DefaultServerPort;
		public int MaxPlayers = 16;
		public bool Public = true;          // list it on the master server so it shows in the game's browser
	}

	// Starting, stopping and keeping track of the game's dedicated server process.
	public static class ServerProcess
	{
		public static string Desktop;

		// The server's console window is started minimised.
		public static Process Start(string folder, string arguments)
		{
			string exe = Path.Combine(folder, "igi2.exe");
			var process = Process.Start(new ProcessStartInfo(exe, arguments)
			{
				WorkingDirectory = folder,
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Minimized
			});
			// With shell execute, Process.Start can return null instead of a process.
			if (process == null) throw new Win32Exception("Could not start " + exe);
			return process;
		}

		// CloseMainWindow is a polite "please quit"; when the process does not exit in time it is killed.
		public static bool Stop(Process process, int waitMs)
		{
			try
			{
				if (process.HasExited) return true;
				process.CloseMainWindow();
				if (process.WaitForExit(waitMs)) return true;
				process.Kill();
				// False means the server did not quit by itself and had to be killed.
				process.WaitForExit(5000);
				return false;
			}
			catch (InvalidOperationException) { return true; }  // exited between the check and the call
			catch (Win32Exception) { return true; }            // already gone
		}

		public static void Remember(string folder, Process process)
		{
			string file = PidFile(folder);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// The stored form is "<id> <UTC start ticks>". UTC keeps Find's comparison valid
			// across time zone or daylight saving changes.
			File.WriteAllText(file, process.Id.ToString(CultureInfo.InvariantCulture) + " " + process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
		}

		public static void Forget(string folder)
		{
			try { File.Delete(PidFile(folder)); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		// The process started earlier by this copy of the launcher, by its id and, to be sure the id still
		// belongs to it, its start time - Windows reuses process ids. Null when none was started or it has
		// since exited.
		public static Process Find(string folder)
		{
			string file = folder == null ? null : PidFile(folder);
			if (file == null || !File.Exists(file)) return null;
			try
			{
				string[] parts = File.ReadAllText(file).Trim().Split(' ');
				int id; long ticks;
				if (parts.Length != 2 || !int.TryParse(parts[0], out id) || !long.TryParse(parts[1], out ticks)) return null;
				var process = Process.GetProcessById(id);
				if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != ticks)
				{
					process.Dispose();
					return null;
				}
				return process;
			}
			catch (ArgumentException) { return null; }        // no such process
			catch (InvalidOperationException) { return null; }
			catch (Win32Exception) { return null; }            // the process cannot be read, e.g. another user's
			catch (IOException) { return null; }
		}

		public static bool IsRunning(string folder)
		{
			// Find hands back a Process that must be disposed, and using accepts the null it
			// returns when nothing runs.
			using (var process = Find(folder)) return process != null;
		}

		static string PidFile(string folder)
		{
			return Path.Combine(ServerSetup.SessionFolder(folder), "launcher.pid");
		}
	}

	// The files a dedicated server reads, and the command line it is started with.
	public static class ServerSetup
	{
		/// <summary>
		/// The same name goes into the server's command line, so the folder and the argument always
		/// match.
		/// </summary>
		public const string SessionName = "SeltavoServer"; // the server's session folder inside the game folder
		public const int MinPlayers = 2;
		public const int MaxPlayers = 32;

		[DllImport("ws2_32.dll")]
		static extern int WSAStartup(short version, byte[] data);
		[DllImport("ws2_32.dll")]
		static extern int WSACleanup();
		[DllImport("ws2_32.dll", CharSet = CharSet.Ansi)]
		static extern int gethostname(StringBuilder name, int length);
		[DllImport("ws2_32.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr gethostbyname(string name);

		public static string SessionFolder(string game)
		{
			return Path.Combine(game, SessionName);
		}

		public static string ConfigPath(string game)
		{
			return Path.Combine(SessionFolder(game), "networkconfig.cfg");
		}

		public static ServerSettings Load(string game)
		{
			var s = new ServerSettings();
			var config = ServerConfig.Load(game);
			if (config == null) return s;

			string name = config.Text("svname");
			// A name equal to "IGI2 Server" is not taken over, so the launcher's own default name
			// stays.
			if (!string.IsNullOrEmpty(name) && name != "IGI2 Server") s.Name = CleanName(name);
			s.Password = Game.Clean(config.Text("svpassword") ?? "", Game.MaxPasswordLength);
			int n;
			// A port outside 1..65535 keeps the default 26001.
			if (config.Number("svport", out n) && n > 0 && n <= 65535) s.Port = n;
			// The value is clamped to 2..32. For example 64 gives 32 and 0 gives 2.
			if (config.Number("maxplayers", out n)) s.MaxPlayers = Math.Max(MinPlayers, Math.Min(MaxPlayers, n));
			if (config.Number("public", out n)) s.Public = n != 0;

			return s;
		}

		public static void Save(string game, ServerSettings settings, int adapter)
		{
			var config = ServerConfig.Load(game) ?? ServerConfig.Empty(game);
			// CleanName can come back empty, for instance for a name made only of quotes, so the
			// default name is used then.
			config.SetText("svname", CleanName(settings.Name).Length > 0 ? CleanName(settings.Name) : "IGI 2 server");
			config.SetText("svpassword", Game.Clean(settings.Password, Game.MaxPasswordLength));
			config.SetNumber("svport", settings.Port);
			config.SetNumber("maxplayers", Math.Max(MinPlayers, Math.Min(MaxPlayers, settings.MaxPlayers)));
			config.SetNumber("public", settings.Public ? 1 : 0);
			// A negative adapter leaves any existing svinterface line untouched.
			if (adapter >= 0) config.SetNumber("svinterface", adapter);

			// A remote console password that is absent, short or the sample's "NOPASS" gets a fresh one.
			string rcon = config.Text("rconpass");
			if (string.IsNullOrEmpty(rcon) || rcon.Equals("NOPASS", StringComparison.OrdinalIgnoreCase) || rcon.Length < 8)
				config.SetText("rconpass", RandomPassword(12));

			// With no active map, map 3 is switched on. Arguments falls back to the same level 3,
			// so the command line and the file agree.
			if (config.Active.Count == 0) config.SetMap(3, true);
			config.Save();
		}

		// The server name without control characters, quotes and backslashes, runs of spaces collapsed,
		// and cut to the longest name allowed
		public static string CleanName(string name)
		{
			var sb = new StringBuilder();
			string n = name ?? "";
			for (int i = 0; i < n.Length; i++)
			{
				char c = n[i];
				// Only printable ASCII 32..126 is kept; tabs, line breaks and non-ASCII characters
				// are dropped.
				if (c >= ' ' && c != '"' && c != '\\' && c < 127) sb.Append(c);
			}
			// Collapsing runs after filtering also merges the spaces that removed characters leave
			// behind. For example a "" b becomes "a b".
			string s = Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
			// TrimEnd keeps a cut that lands just after a space from ending in a space.
			return s.Length <= ServerSettings.MaxNameLength ? s : s.Substring(0, ServerSettings.MaxNameLength).TrimEnd();
		}

		// The server's command line: its port, its session folder and the first level of the rotation.
		public static string Arguments(string game, ServerSettings settings)
		{
			var config = ServerConfig.Load(game);
			var levels = config == null ? new List<int>() : config.Order;
			int map = levels.Count > 0 ? levels[0] : 3;
			// For port 26001 and first map 3 this gives "port26001 sessiondirSeltavoServer
			// serverdedicated level3", with no space between each key and its value.
			return "port" + settings.Port.ToString(CultureInfo.InvariantCulture)
				+ " sessiondir" + SessionName + " serverdedicated level" + map.ToString(CultureInfo.InvariantCulture);
		}

		public static string SeltavoIni(string game)
		{
			return Path.Combine(game, "plugins\\igi2_unified.ini");
		}

		public static bool HasPanel(string game)
		{
			string dll = Path.Combine(game, "plugins\\igi2_unified.dll");
			if (!File.Exists(dll)) return false;
			try { return Bytes.IndexOf(dll, Encoding.ASCII.GetBytes("/api/login")) >= 0; }
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		// The plugin's admin panel: enabled, given a password when it has none worth keeping, and its
		// port read (or written when absent). A password that is already there is never changed.
		public static void PreparePanel(string game, out int port, out string password)
		{
			string path = SeltavoIni(game);
			var ini = File.Exists(path) ? IniFile.Load(path) : IniFile.Create(path);

			port = PanelClient.DefaultPort;
			int read;
			string v = ini.Get("AdminPanel", "Port");
			// NumberStyles.None rejects signs and surrounding spaces. Any unreadable or
			// out-of-range value leaves 26180.
			if (v != null && int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out read) && read > 0 && read <= 65535) port = read;

			password = ini.Get("AdminPanel", "Password") ?? "";
			bool changed = false;
			// Only a password shorter than 8 characters is replaced; one of 8 or more is kept as
			// it is.
			if (password.Length < 8) { password = RandomPassword(14); ini.SetOrAdd("AdminPanel", "Password", password); changed = true; }
			if (ini.Get("AdminPanel", "Enabled") != "1") { ini.SetOrAdd("AdminPanel", "Enabled", "1"); changed = true; }
			if (ini.Get("AdminPanel", "Port") == null) { ini.SetOrAdd("AdminPanel", "Port", port.ToString(CultureInfo.InvariantCulture)); changed = true; }
			// The ini is written only when one of the three values had to change.
			if (changed) ini.Save();
		}

		public static string RandomPassword(int length)
		{
			// The alphabet leaves out look-alike characters such as i, l, o, I, O, 0 and 1.
			const string alphabet = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			byte[] bytes = new byte[length];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
			var sb = new StringBuilder();
			foreach (byte b in bytes) sb.Append(alphabet[b % alphabet.Length]);
			return sb.ToString();
		}

		// The index, in the host's address list, of the address that carries internet traffic,
		// or -1 when it is not in that list.
		public static int AdapterIndex(out IPAddress address)
		{
			address = null;
			var addresses = GameAddresses();
			IPAddress best = InternetAddress();
			// This is also -1 when no adapter has an IPv4 gateway.
			if (best == null) return -1;

			int index = addresses.FindIndex(delegate(IPAddress a) { return a.Equals(best); });
			if (index >= 0) address = best;
			return index;
		}

		// The first IPv4 address of the first operational, non-loopback adapter that has an IPv4 gateway.
		public static IPAddress InternetAddress()
		{
			IPAddress local = null;
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up) continue;
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				var props = nic.GetIPProperties();
				bool internet = false;
				foreach (var gateway in props.GatewayAddresses)
					if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any))
						internet = true;
				if (!internet) continue;
				foreach (var unicast in props.UnicastAddresses)
					if (unicast.Address.AddressFamily == AddressFamily.InterNetwork) { local = unicast.Address; break; }
				// An adapter with a gateway but no IPv4 unicast address is skipped, and the search
				// goes on to the next one.
				if (local != null) break;
			}
			return local;
		}

		// The host's IPv4 addresses in the order gethostbyname reports them.
		public static List<IPAddress> GameAddresses()
		{
			var found = new List<IPAddress>();
			var data = new byte[408];
			// This asks for WinSock 2.2. A failed startup returns before the try, so WSACleanup is
			// only called after a successful WSAStartup, as the two must pair.
			if (WSAStartup(0x0202, data) != 0) return found;
			try
			{
				var name = new StringBuilder(256);
				if (gethostname(name, name.Capacity) != 0) return found;
				IntPtr entry = gethostbyname(name.ToString());
				if (entry == IntPtr.Zero) return found;
				// hostent is { char* h_name; char** h_aliases; short h_addrtype; short h_length; char** h_addr_list }
				int offset = IntPtr.Size * 2 + 4;
				if (IntPtr.Size == 8) offset = 24; // four padding bytes after h_length on 64-bit
				// hostent's h_addrtype sits right after the two pointers, at offset 8 on 32-bit
				// and 16 on 64-bit, with h_length two bytes later.
				short type = Marshal.ReadInt16(entry, IntPtr.Size * 2);
				short length = Marshal.ReadInt16(entry, IntPtr.Size * 2 + 2);
				// Only AF_INET (2) entries with 4-byte addresses are read, so each list entry can
				// be copied as exactly four bytes.
				if (type != 2 || length != 4) return found;
				IntPtr list = Marshal.ReadIntPtr(entry, offset);
				// The address list ends with a null pointer; the cap of 64 stops the walk even if
				// no terminator is reached.
				for (int i = 0; i < 64; i++)
				{
					IntPtr address = Marshal.ReadIntPtr(list, i * IntPtr.Size);
					if (address == IntPtr.Zero) break;
					var bytes = new byte[4];
					Marshal.Copy(address, bytes, 0, 4);
					found.Add(new IPAddress(bytes));
				}
			}
			finally { WSACleanup(); }
			return found;
		}

		// Where the game actually put the server, read from its own log. Null until the server is up.
		public static IPEndPoint BoundAddress(string game)
		{
			string log = Path.Combine(SessionFolder(game), "Multiplayer.log");
			if (!File.Exists(log)) return null;
			string text;
			try
			{
				// Sharing ReadWrite and Delete lets the log be read while the running server keeps
				// writing to it.
				using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var reader = new StreamReader(stream, Encoding.GetEncoding(28591)))
					text = reader.ReadToEnd();
			}
			catch (IOException) { return null; }
			var all = Regex.Matches(text, @"Bound to \[(\d+\.\d+\.\d+\.\d+):(\d+)\]");
			if (all.Count == 0) return null;
			Match match = all[all.Count - 1]; // a restart appends, and only the last one is up
			return new IPEndPoint(IPAddress.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
		}
	}

	// The folder's networkconfig.cfg, edited by what it says rather than by position, so that everything
	// else in the file survives a save unchanged except for the lines the launcher actually owns.
	public sealed class ServerConfig
	{
		public readonly string Path;
		readonly List<string> lines;
		readonly string newline;

		ServerConfig(string path, string text)
		{
			Path = path;
			// CRLF is used when the file has any CRLF or no line break at all. A pure LF file
			// keeps LF.
			newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
			// One trailing newline is dropped so the split gives no empty last line, and Save
			// appends it again. For example "a\r\nb\r\n" becomes ["a", "b"] and is written back as
			// "a\r\nb\r\n".
			if (text.EndsWith("\n")) text = text.Substring(0, text.Length - (text.EndsWith("\r\n") ? 2 : 1));
			lines = text.Length == 0 ? new List<string>() : new List<string>(text.Replace("\r\n", "\n").Split('\n'));
		}

		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		static readonly Regex SettingLine = new Regex(@"^\s*lo\s+(\w+)", RegexOptions.IgnoreCase);
		static readonly Regex MapLine = new Regex(@"^\s*lo\s+activatemap\s*\(?\s*(\d+)\s*\)?\s*;?\s*$", RegexOptions.IgnoreCase);

		public static ServerConfig Load(string game)
		{
			string path = ServerSetup.ConfigPath(game);
			if (File.Exists(path)) return new ServerConfig(path, File.ReadAllText(path, Latin1));
			string sample = System.IO.Path.Combine(game, "networkconfig.cfg");
			// The sample in the game folder is only read. Path still points at the session copy,
			// so Save never touches the sample.
			if (File.Exists(sample)) return new ServerConfig(path, File.ReadAllText(sample, Latin1));
			return null;
		}

		public static ServerConfig Empty(string game)
		{
			return new ServerConfig(ServerSetup.ConfigPath(game), "// IGI2 NETWORK CONFIG FILE, written by the JalsaNex for its server.\r\n");
		}

		public bool Exists { get { return File.Exists(Path); } }

		// The maps to rotate through, in the order they were listed.
		public List<int> Order
		{
			get
			{
				var order = new List<int>();
				foreach (string line in lines)
				{
					Match m = MapLine.Match(line);
					int map;
					if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out map) && !order.Contains(map)) order.Add(map);
				}
				return order;
			}
		}

		public HashSet<int> Active { get { return new HashSet<int>(Order); } }

		public void SetMap(int map, bool on)
		{
			int insertAt = -1;
			for (int i = 0; i < lines.Count; i++)
			{
				Match m = MapLine.Match(lines[i]);
				if (!m.Success) continue;
				// Every line for this map is removed, and i steps back to recheck the line that
				// moved up. insertAt ends on the last remaining map line, so turning on a map that
				// is already active moves it to the end of the rotation.
				if (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) == map) { lines.RemoveAt(i--); continue; }
				insertAt = i;
			}
			if (!on) return;

			string line = "lo activatemap " + map.ToString(CultureInfo.InvariantCulture);
			// With no other map lines, the new one is appended at the end of the file.
			lines.Insert(insertAt >= 0 ? insertAt + 1 : lines.Count, line);
		}

		// The first line in the file that sets the key, or -1
		int Find(string key)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				Match m = SettingLine.Match(lines[i]);
				// Only the first line for a key counts. Later duplicates are ignored on read and
				// left as they are by Put.
				if (m.Success && m.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		public string Text(string key)
		{
			int at = Find(key);
			if (at < 0) return null;
			string line = lines[at];
			int open = line.IndexOf('"');
			int close = open < 0 ? -1 : line.IndexOf('"', open + 1);
			// This returns the text between the first two quotes. With no closing quote the result
			// is null; lo svname("") gives "".
			return close > open ? line.Substring(open + 1, close - open - 1) : null;
		}

		public bool Number(string key, out int value)
		{
			value = 0;
			int at = Find(key);
			if (at < 0) return false;
			// Whatever leading integer follows the key, with or without a parenthesis
			string rest = lines[at].Substring(SettingLine.Match(lines[at]).Length);
			Match m = Regex.Match(rest, @"^\s*\(?\s*(-?\d+)");
			// For example lo maxplayers(16); gives 16, and lo public 1 gives 1.
			return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
		}

		public void SetText(string key, string value)
		{
			// Quotes are removed because Text reads only up to the next quote.
			Put(key, "lo " + key + "(\"" + value.Replace("\"", "") + "\");");
		}

		public void SetNumber(string key, int value)
		{
			Put(key, "lo " + key + " " + value.ToString(CultureInfo.InvariantCulture));
		}

		// Replaces the setting in place when it is there, otherwise inserts it just before the map list,
		// or appends it at the end.
		void Put(string key, string line)
		{
			int at = Find(key);
			if (at >= 0) { lines[at] = line; return; }

			// New settings go before the first map line so the rotation stays together at the
			// bottom.
			int maps = lines.FindIndex(delegate(string l) { return MapLine.IsMatch(l); });
			if (maps >= 0) lines.Insert(maps, line);
			else lines.Add(line);
		}

		// Written where the game reads it, and the panel's rotation updated to match
		public void Save()
		{
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
			// The temp file is written first, so a failed write leaves the old config as it was.
			// File.Replace needs an existing target, so a first save moves the temp file instead.
			string temp = Path + ".tmp";
			File.WriteAllText(temp, string.Join(newline, lines.ToArray()) + newline, Latin1);
			if (File.Exists(Path)) File.Replace(temp, Path, null);
			else File.Move(temp, Path);

			// Path is game\SeltavoServer\networkconfig.cfg, so two GetDirectoryName calls give
			// the game folder.
			string ini = ServerSetup.SeltavoIni(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Path)));
			if (!File.Exists(ini)) return;
			var seltavo = IniFile.Load(ini);
			string existing = seltavo.Get("AdminPanel", "Rotation");
			// For example Order [3, 5, 7] becomes "3,5,7".
			string wanted = string.Join(",", Order.ConvertAll(delegate(int n) { return n.ToString(CultureInfo.InvariantCulture); }).ToArray());
			// Only when there is a rotation already
			if (existing != null && existing != wanted && seltavo.Set("AdminPanel", "Rotation", wanted)) seltavo.Save();
		}
	}

	// A server the game can show in its browser: the master's list.
	public static class ServerListing
	{
		// The public address as last looked up, kept for ten minutes
		static IPAddress cachedPublic;
		static DateTime cachedAt = DateTime.MinValue;

		public static IPAddress CachedPublicAddress()
		{
			if (cachedPublic != null && (DateTime.UtcNow - cachedAt).TotalMinutes < 10) return cachedPublic;
			IPAddress address = PublicAddress();
			if (address != null) { cachedPublic = address; cachedAt = DateTime.UtcNow; }
			// A failed lookup falls back to the older cached address. cachedAt moves only on
			// success, so the next call tries again.
			return address ?? cachedPublic;
		}

		// A server listed under our own public address is reached through its LAN address instead
		public static IPEndPoint Reachable(IPEndPoint listed, IPAddress ownPublic, IPAddress ownLan)
		{
			// A host usually cannot reach its own public address from inside its network, so its
			// own listing is contacted through its LAN address.
			if (ownPublic == null || ownLan == null || !listed.Address.Equals(ownPublic)) return listed;
			return new IPEndPoint(ownLan, listed.Port);
		}

		public static IPAddress PublicAddress()
		{
			try
			{
				var request = (HttpWebRequest)WebRequest.Create("https://api.country.is/");
				request.Timeout = 8000;
				request.ReadWriteTimeout = 8000;
				request.UserAgent = "JalsaNex";
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					// Only an IPv4 value in the "ip" field of the reply is accepted.
					var match = Regex.Match(reader.ReadToEnd(), "\"ip\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+\\.\\d+)\"");
					IPAddress address;
					return match.Success && IPAddress.TryParse(match.Groups[1].Value, out address) ? address : null;
				}
			}
			catch (WebException) { return null; }
			catch (IOException) { return null; }
		}

		// Null when the answer could not be had - which is not the same as "no"
		public static bool? OnMaster(string game, IPEndPoint address)
		{
			string host;
			int port;
			Game.MasterServer(game, out host, out port);
			try
			{
				var list = GameSpy.RequestServerList(host, port, 8 * 1000);
				// IPEndPoint equality compares both address and port, so the same address on
				// another port is not a match.
				return list.Exists(delegate(IPEndPoint e) { return e.Equals(address); });
			}
			catch (System.Net.Sockets.SocketException) { return null; }
			catch (IOException) { return null; }
			catch (TimeoutException) { return null; }
			catch (InvalidDataException) { return null; }
		}
	}
}
