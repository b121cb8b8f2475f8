/*
 * Gathers the game's logs and settings, the launcher's own error log and a description of the
 * computer into a zip report, and can post that zip to a web address. Candidates lists only files
 * that exist; Build then reads the tail of each chosen file, passes it through Redact and writes
 * it as an entry, and adds a report.txt made by Summary. Send takes the path Build returned and
 * uploads the whole zip. The paths under DataFolder are shared by all of these, and
 * LogLauncherError appends to the same log that Candidates later offers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
	// Everything the report needs comes from this one place, so the xaml and the code
	// do not each have to know the game's paths and log names.
	public static class Reports
	{
		/// <summary>
		/// Cap on how much of one file goes into the report, 2 MiB (2,097,152 bytes), counted from
		/// the end of the file.
		/// </summary>
		const int MaxFileBytes = 2 * 1024 * 1024;

		public static string DataFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaNex"); }
		}

		public static string ReportFolder
		{
			get { return Path.Combine(DataFolder, "Reports"); }
		}

		public static string LauncherErrorLog
		{
			get { return Path.Combine(DataFolder, "launcher-errors.log"); }
		}

		/// <summary>
		/// Folder where Windows user-mode crash dumps land; Summary only lists the dumps here and
		/// never packs them.
		/// </summary>
		public static string CrashDumpFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"); }
		}

		// A crash of the launcher must not go unexplained just because the window is gone.
		public static void LogLauncherError(Exception error)
		{
			// Only IO and permission errors are swallowed, so logging a crash cannot itself throw
			// from that path; the blank line after the entry separates one exception's text and
			// stack trace from the next.
			try
			{
				Directory.CreateDirectory(DataFolder);
				File.AppendAllText(LauncherErrorLog,
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + error + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// The order of the Add calls is the order the rows appear in. A missing file is skipped,
		/// so an empty list is possible. The launcher log is offered even when no game folder is
		/// set.
		/// </summary>
		public static List<ReportFile> Candidates(string game)
		{
			var files = new List<ReportFile>();

			if (Game.IsGameFolder(game))
			{
				Add(files, game, "igi2.RPT", "the game's crash report");
				Add(files, game, @"plugins\igi2_unified.log", "Seltavo patch log, last start");
				Add(files, game, @"plugins\igi2_unified.prev.log", "Seltavo patch log, the start before");
				Add(files, game, "Multiplayer.log", "multiplayer log");
				Add(files, game, "warninglog.txt", "game warnings");
				Add(files, game, "editor.log", "level editor log");
				Add(files, game, @"plugins\nxpeditor.log", "editor tools log");
				Add(files, game, "IGI2Patch.ini", "patch settings");
				Add(files, game, @"plugins\igi2_unified.ini", "Seltavo settings, passwords removed");
				Add(files, game, "networkconfig.cfg", "multiplayer settings, passwords removed");
				Add(files, game, @"SeltavoServer\Multiplayer.log", "your server's log, passwords removed");
				Add(files, game, @"SeltavoServer\networkconfig.cfg", "your server's settings, passwords removed");
			}

			if (File.Exists(LauncherErrorLog))
			{
				files.Add(new ReportFile { Name = "launcher-errors.log", Source = LauncherErrorLog, Note = "errors of this launcher", Size = new FileInfo(LauncherErrorLog).Length });
			}

			return files;
		}

		/// <summary>
		/// Name keeps the relative path with backslashes, for example plugins\igi2_unified.log;
		/// Build turns it into a zip entry path.
		/// </summary>
		static void Add(List<ReportFile> files, string game, string relative, string note)
		{
			var path = Path.Combine(game, relative);
			if (!File.Exists(path)) return;

			files.Add(new ReportFile { Name = relative, Source = path, Note = note, Size = new FileInfo(path).Length });
		}

		// A setting that looks like a secret must never reach the report file.
		static readonly Regex Setting = new Regex(@"^(\s*([A-Za-z0-9_.]+)\s*=[ \t]*)([^;\r\n]*)", RegexOptions.Multiline);
		/// <summary>
		/// Matches a command such as lo setpassword("abc") or eval: adminpass("abc"),
		/// case-insensitively, and keeps the text up to and including the quotes so that only the
		/// quoted value is replaced.
		/// </summary>
		static readonly Regex SecretCommand = new Regex("((?:lo\\s+|eval:\\s*)\\w*pass\\w*\\s*\\(\\s*\")[^\"]*(\")", RegexOptions.IgnoreCase);
		static readonly string[] SecretWords = { "password", "passwd", "secret", "token", "webhook", "apikey", "api_key" };

		/// <summary>
		/// A key counts as secret if it contains one of SecretWords in any case, or ends in "pass",
		/// so "AdminPass" and "sv_pass" are both caught.
		/// </summary>
		static bool IsSecret(string key)
		{
			key = key.ToLowerInvariant();
			foreach (var word in SecretWords)
			{
				if (key.Contains(word)) return true;
			}
			return key.EndsWith("pass");
		}

		// Replaces passwords, and the passwords on the command that starts a dedicated
		// server, with <removed>. Every file in a report goes through here.
		public static string Redact(string text)
		{
			// Setting matches one key=value line in multiline mode, with the value ending at a
			// semicolon or line end. "AdminPassword = abc ; note" becomes "AdminPassword =
			// <removed>; note". Group 1 keeps the key, the equals sign and the spaces after it, so
			// only the value is swapped. An empty value is left as it is.
			text = Setting.Replace(text, m => IsSecret(m.Groups[2].Value) && m.Groups[3].Value.Trim().Length > 0
				? m.Groups[1].Value + "<removed>" : m.Value);
			text = SecretCommand.Replace(text, "$1<removed>$2");

			// The Windows folder name and the computer's name end up in every path and
			// every log. They are not needed to fix a report, and some people dislike
			// their real name travelling.
			string user = Environment.UserName;
			// The lookahead requires a slash, quote, whitespace or end after the name, so a
			// different folder whose name merely starts with the account name is left untouched.
			if (user.Length > 0)
				text = Regex.Replace(text, @"(Users[\\/]+)" + Regex.Escape(user) + @"(?=[\\/""\s]|$)", "$1<user>", RegexOptions.IgnoreCase);

			string machine = Environment.MachineName;
			// Names of one or two letters are skipped, since even with word boundaries they would
			// match ordinary short words in the logs.
			if (machine.Length > 2)
				text = Regex.Replace(text, @"\b" + Regex.Escape(machine) + @"\b", "<computer>", RegexOptions.IgnoreCase);

			return text;
		}

		/// <summary>
		/// Returns the path of the new zip. Every file entry and report.txt pass through Redact
		/// before they are written. Only files that are ticked and still exist are packed.
		/// </summary>
		public static string Build(string game, IEnumerable<ReportFile> files, string description, string contact, CrashInfo crash)
		{
			Directory.CreateDirectory(ReportFolder);
			// The name carries the time to the second, for example
			// seltavo-report-20240101-093005.zip.
			var zipPath = Path.Combine(ReportFolder, "seltavo-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");

			using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
			{
				var names = new List<string>();
				foreach (var file in files)
				{
					// A file can vanish between listing and building; such a file is skipped and
					// left out of the names that report.txt lists.
					if (!file.Include || !File.Exists(file.Source)) continue;

					var text = Redact(ReadForReport(file.Source));
					// Zip entry paths use forward slashes. Entries are written as UTF-8 without a
					// byte order mark.
					using (var writer = new StreamWriter(zip.CreateEntry(file.Name.Replace('\\', '/')).Open(), new UTF8Encoding(false)))
						writer.Write(text);
					names.Add(file.Name);
				}

				// report.txt is written last, so that it can list exactly the entries that went in
				// before it.
				using (var writer = new StreamWriter(zip.CreateEntry("report.txt").Open(), new UTF8Encoding(false)))
					writer.Write(Redact(Summary(game, description, contact, crash, names)));
			}

			return zipPath;
		}

		// Only the end of a file goes in. The files that can be big are the launcher's own
		// log and a large Multiplayer.log on a busy server.
		static string ReadForReport(string path)
		{
			// The sharing flags let the file be read while the game still has it open for writing.
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				// For a 5 MiB file, start is 3,145,728, so the last 2 MiB are read and the text
				// opens with "[first 3145728 bytes left out]".
				var start = Math.Max(0, stream.Length - MaxFileBytes);
				stream.Seek(start, SeekOrigin.Begin);

				var bytes = new byte[stream.Length - start];
				int total = 0;
				// Read may return fewer bytes than asked, so it loops until the buffer is full. If
				// the file shrinks meanwhile, it stops early and only total bytes are decoded.
				while (total < bytes.Length)
				{
					int read = stream.Read(bytes, total, bytes.Length - total);
					if (read <= 0) break;
					total += read;
				}

				var text = GameSpy.Text.GetString(bytes, 0, total);
				return start > 0 ? "[first " + start + " bytes left out]" + Environment.NewLine + text : text;
			}
		}

		/// <summary>
		/// Builds plain text in fixed sections: header, the player's words, the crash, the game
		/// files, plugins and mods, crash dumps, the computer, and the list of packed files. Build
		/// redacts the result.
		/// </summary>
		public static string Summary(string game, string description, string contact, CrashInfo crash, List<string> included)
		{
			var text = new StringBuilder();
			text.AppendLine("JalsaNex report");
			text.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
			text.AppendLine("Launcher: " + typeof(Reports).Assembly.GetName().Version);

			text.AppendLine();
			text.AppendLine("What happened, in the player's words:");
			text.AppendLine(string.IsNullOrEmpty(description) ? "(nothing written)" : description.Trim());
			if (!string.IsNullOrEmpty(contact)) text.AppendLine("Contact: " + contact.Trim());

			text.AppendLine();
			// The crash line is printed only when a crash was passed in; without one the section
			// goes straight to "Game".
			if (crash != null)
			{
				text.AppendLine("Crash: " + crash.Summary + ", " + crash.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			}

			text.AppendLine("Game");
			if (Game.IsGameFolder(game))
			{
				text.AppendLine("  igi2.exe        " + FileLine(Path.Combine(game, "igi2.exe")));
				text.AppendLine("  IGI2Patch.dll   " + FileLine(Path.Combine(game, "IGI2Patch.dll")));
				text.AppendLine("  d3d8.dll        " + FileLine(Path.Combine(game, "d3d8.dll")));
				text.AppendLine("  humanplayer.qvm " + FileLine(Path.Combine(game, @"HUMANPLAYER\humanplayer.qvm")));
				text.AppendLine("  weapon.qvm      " + FileLine(Path.Combine(game, @"WEAPONS\weapon.qvm")));

				// MD5 tells apart two copies that look the same. "It said old version" is
				// only an answer if both sides can see which file it was.
				foreach (var plugin in Mods.LoadPlugins(game))
					text.AppendLine("  plugin " + (plugin.Enabled ? "on   " : "off  ") + plugin.FileName
						+ (plugin.Version.Length > 0 ? " " + plugin.Version : "") + "  md5 " + Md5(plugin.Path));

				// Mods show a file count and no hash, unlike plugins, whose hashes are in the
				// lines above.
				foreach (var mod in Mods.LoadMods(game))
					text.AppendLine("  mod " + (mod.Enabled ? "on   " : "off  ") + mod.Name
						+ (mod.Version.Length > 0 ? " " + mod.Version : "") + " (" + mod.Files.Count + " files)");
			}
			else text.AppendLine("  game folder not set");

			if (Directory.Exists(CrashDumpFolder))
			{
				foreach (var dump in Directory.GetFiles(CrashDumpFolder, "igi2*.dmp"))
				{
					var info = new FileInfo(dump);
					// The size is shifted down to whole MiB, so a dump under 1 MiB shows as 0 MB.
					text.AppendLine("  Windows crash dump, not included: " + info.Name + ", " + (info.Length >> 20) + " MB, " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
				}
			}

			text.AppendLine();
			text.AppendLine("Computer");
			text.AppendLine("  Windows   " + WindowsName() + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit"));
			// Registry gives "" when the key is missing or denied, so the processor line still
			// prints, just without a name.
			text.AppendLine("  Processor " + Registry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim() + ", " + Environment.ProcessorCount + " threads");
			text.AppendLine("  Memory    " + (MemoryBytes() >> 20) + " MB");
			foreach (var card in GraphicsCards())
				text.AppendLine("  Graphics  " + card);
			// Indexes 0 and 1 are the width and height of the primary screen in pixels.
			text.AppendLine("  Screen    " + GetSystemMetrics(0) + "x" + GetSystemMetrics(1));

			text.AppendLine();
			text.AppendLine("Files in this report: " + (included.Count == 0 ? "none" : string.Join(", ", included.ToArray())));

			return text.ToString();
		}

		static string FileLine(string path)
		{
			if (!File.Exists(path)) return "missing";
			var info = new FileInfo(path);
			var version = FileVersionInfo.GetVersionInfo(path).FileVersion;
			return (string.IsNullOrEmpty(version) ? "" : version.Replace(", ", ".") + ", ") + info.Length + " bytes, md5 " + Md5(path);
		}

		/// <summary>
		/// Lowercase hex without dashes, 32 characters for the 16-byte hash.
		/// </summary>
		public static string Md5(string path)
		{
			using (var md5 = MD5.Create())
			using (var stream = File.OpenRead(path))
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		}

		static string Registry(string key, string value)
		{
			try
			{
				// A missing key or value becomes "", since Convert.ToString turns null into an
				// empty string. Callers call Trim and Replace on the result without checking for
				// null.
				using (var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
					return reg == null ? "" : Convert.ToString(reg.GetValue(value), CultureInfo.InvariantCulture);
			}
			catch (System.Security.SecurityException) { return ""; }
		}

		// Windows 11 still says Windows 10 in ProductName, so the build number decides.
		static string WindowsName()
		{
			var name = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
			var build = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
			var version = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");

			int number;
			// With ProductName "Windows 10 Pro", CurrentBuild "22631" and DisplayVersion "23H2",
			// the result is "Windows 11 Pro 23H2 (build 22631)". An unparsable build leaves the
			// name as it is, and Trim drops the spaces left by empty parts.
			if (int.TryParse(build, out number) && number >= 22000)
				name = name.Replace("Windows 10", "Windows 11");

			return (name + " " + version + " (build " + build + ")").Trim();
		}

		/// <summary>
		/// Field layout mirrors the Win32 MEMORYSTATUSEX structure that GlobalMemoryStatusEx fills
		/// in, so the order and types of the fields must not change.
		/// </summary>
		struct MemoryStatus
		{
			public uint Length;
			public uint Load;
			public ulong TotalPhys;
			public ulong AvailPhys;
			public ulong TotalPageFile;
			public ulong AvailPageFile;
			public ulong TotalVirtual;
			public ulong AvailVirtual;
			public ulong AvailExtendedVirtual;
		}

		[DllImport("kernel32.dll")]
		static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

		[DllImport("user32.dll")]
		static extern int GetSystemMetrics(int index);

		static ulong MemoryBytes()
		{
			var status = new MemoryStatus();
			// The API requires the structure's size in its first field before the call.
			status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
			// Returns 0 when the call fails, which Summary prints as "0 MB".
			return GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0;
		}

		static List<string> GraphicsCards()
		{
			var cards = new List<string>();
			try
			{
				// Each subkey of this device class key describes one installed adapter driver. A
				// missing or denied root yields an empty list.
				using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
				{
					if (root == null) return cards;
					foreach (var sub in root.GetSubKeyNames())
					{
						Microsoft.Win32.RegistryKey card;
						// Each subkey is opened under its own guard, so one denied adapter does
						// not end the listing.
						try { card = root.OpenSubKey(sub); }
						catch (System.Security.SecurityException) { continue; }
						if (card == null) continue;
						using (card)
						{
						var name = Convert.ToString(card.GetValue("DriverDesc"), CultureInfo.InvariantCulture);
						var driver = Convert.ToString(card.GetValue("DriverVersion"), CultureInfo.InvariantCulture);
						// Subkeys without a DriverDesc are not adapter entries and are skipped.
						if (string.IsNullOrEmpty(name)) continue;

						var line = name + ", driver " + driver;
						// Two identical adapters with the same driver give the same line and are
						// listed once.
						if (!cards.Contains(line)) cards.Add(line);
						}
					}
				}
			}
			catch (System.Security.SecurityException) { }
			return cards;
		}

		/// <summary>
		/// Returns the server's reply body, trimmed and cut to 200 characters; the view shows it as
		/// the report number. An HTTP error status makes GetResponse throw a WebException, which
		/// the caller handles.
		/// </summary>
		public static string Send(string zipPath, string url)
		{
			// The OR adds TLS 1.2 to whatever protocols are already allowed rather than replacing
			// them.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			var data = File.ReadAllBytes(zipPath);

			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/zip";
			request.UserAgent = "JalsaNex/" + typeof(Reports).Assembly.GetName().Version;
			// Timeout covers getting the request stream and the response, 60 seconds each.
			request.Timeout = 60000;
			request.ContentLength = data.Length;

			using (var stream = request.GetRequestStream())
				stream.Write(data, 0, data.Length);

			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				var answer = reader.ReadToEnd().Trim();
				return answer.Length > 200 ? answer.Substring(0, 200) : answer;
			}
		}
	}

	/// <summary>
	/// One row of the file list: Size is display text, and Include is the tick box, which
	/// ReportsView copies back to File.Include before building.
	/// </summary>
	public sealed class ReportFileRow
	{
		public ReportFile File { get; set; }
		public string Name { get; set; }
		public string Note { get; set; }
		public string Size { get; set; }
		public bool Include { get; set; }
	}
}
