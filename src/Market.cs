/*
 * Loads and checks the online mod list, downloads a listed mod's zip with size and SHA-256 checks,
 * recognizes Nexus Mods zips in a Downloads folder by file name, and unpacks a zip into the game's
 * mods folder. Parse turns the list's JSON into MarketMod entries; entries that fail Problem are
 * dropped and reported through skipped. Download streams into a .part file and renames it to the
 * zip only after the size and hash match. Install checks free space, extracts into an _incoming_
 * folder, writes the market.ini record, moves the folder into place and re-enables the mod if it
 * was on before. That record is how InstalledVersion and Remove tell market-installed mods from
 * hand-copied ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalsaNex
{
    // -------------------------------------------------------------
    // The online mod list and everything around it:
    // downloading with a progress bar and SHA-256 check, finding
    // Nexus Mods files in the Downloads folder, installing from
    // the market's own list or from a zip on disk.
    // -------------------------------------------------------------
    public static class Market
    {
        public const string DefaultUrl = "https://mods.example/launcher/mods.json";
        public const string RecordFile = "market.ini";
        /// <summary>
        /// The list's 2 MiB cap is used twice: as the fetch limit in FetchList and as the JSON
        /// serializer's MaxJsonLength in Parse.
        /// </summary>
        const int MaxListBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Problem rejects any listed download size above this 4 GiB cap, and Download then refuses
        /// more bytes than the listed size.
        /// </summary>
        const long MaxDownloadBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Ids become folder names and zip names in Folder and Download. They are 1 to 64
        /// characters long, start with a lower-case letter or digit, and may contain only
        /// lower-case letters, digits, dots, dashes and underscores.
        /// </summary>
        static readonly Regex IdPattern = new Regex(@"^[a-z0-9][a-z0-9._-]{0,63}$");
        static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$");
        /// <summary>
        /// Example: "Big Pack-123-1-2-1700000000.zip" gives name "Big Pack", mod "123", version
        /// "1-2" and a 9 to 11 digit time. An optional " (n)" suffix before .zip also matches, and
        /// case is ignored.
        /// </summary>
        static readonly Regex NexusName = new Regex(@"^(?<name>.+?)-(?<mod>\d+)-(?<version>\d+(?:-\d+)*)-(?<time>\d{9,11})(?: \(\d+\))?\.zip$", RegexOptions.IgnoreCase);

        /// <summary>
        /// DownloadsFolder uses this to ask the shell for a known folder. On success the caller
        /// must free the returned buffer with FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
            IntPtr token, out IntPtr path);

        /// <summary>
        /// A per-user folder under local application data. Picture keeps its image cache in a Cache
        /// subfolder here.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalsaNex");
            }
        }

        public static bool AllowedUrl(string text)
        {
            Uri u;
            // Relative or malformed text fails here, and so does an empty string, which makes
            // Parse blank the Image and Page fields.
            if (!Uri.TryCreate(text, UriKind.Absolute, out u)) return false;
            // Any https address is allowed. Plain http is allowed only when the host is a loopback
            // address.
            return u.Scheme == Uri.UriSchemeHttps
                || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);
        }

        /// <summary>
        /// Throws MarketException when the root is not an object, has no "mods" array, or declares
        /// a format above 1. Bad entries are skipped, each one adding a "label: problem" line to
        /// skipped.
        /// </summary>
        public static List<MarketMod> Parse(string json, List<string> skipped)
        {
            var result = new List<MarketMod>();
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxListBytes };
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("mods"))
                throw new MarketException("This is not a Seltavo mod list.");

            object formatValue;
            // A missing format counts as supported. Only a value above 1 is refused.
            if (root.TryGetValue("format", out formatValue) &&
                Convert.ToInt32(formatValue, CultureInfo.InvariantCulture) > 1)
                throw new MarketException("The mod list needs a newer launcher (mods.example).");

            var array = root["mods"] as IEnumerable;
            if (array == null) throw new MarketException("This is not a Seltavo mod list.");

            var ids = new HashSet<string>();
            foreach (var item in array)
            {
                var entry = item as Dictionary<string, object>;
                // Items that are not JSON objects are dropped silently, without a line in skipped.
                if (entry == null) continue;

                var mod = new MarketMod();
                mod.Id = Text(entry, "id");
                mod.Name = Text(entry, "name");
                mod.Author = Text(entry, "author");
                mod.Version = Text(entry, "version");
                mod.Category = Text(entry, "category");
                mod.Summary = Text(entry, "summary");
                mod.Description = Text(entry, "description");
                mod.Image = Text(entry, "image");
                mod.Page = Text(entry, "page");

                var download = Value(entry, "download") as Dictionary<string, object>;
                if (download != null)
                {
                    mod.Download = Text(download, "url");
                    // Lower-cased so it can be compared directly with the lower-case hex that
                    // Download computes.
                    mod.Sha256 = Text(download, "sha256").ToLowerInvariant();
                    long size;
                    // NumberStyles.None accepts plain digits only. Text like "1,024" or "-5" fails
                    // and leaves size at 0, which Problem then reports as "no valid size".
                    long.TryParse(Text(download, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out size);
                    mod.Size = size;
                }
                var requires = Value(entry, "requires") as Dictionary<string, object>;
                if (requires != null) mod.RequiresSeltavo = Text(requires, "seltavo");

                var nexus = Value(entry, "nexus") as Dictionary<string, object>;
                if (nexus != null)
                {
                    int id;
                    // A failed parse leaves 0, so FromDownloads is false for this entry.
                    int.TryParse(Text(nexus, "mod"), NumberStyles.None, CultureInfo.InvariantCulture, out id);
                    mod.NexusMod = id;
                    mod.NexusFile = Text(nexus, "file");
                }

                var conflicts = Value(entry, "conflicts") as IEnumerable;
                // A string is itself an IEnumerable of characters, so it is excluded here to avoid
                // reading it as a list.
                if (conflicts != null && !(conflicts is string))
                {
                    foreach (var value in conflicts)
                    {
                        // Slashes become backslashes, because Conflicts later joins each path to
                        // the game folder.
                        string path = Convert.ToString(value, CultureInfo.InvariantCulture).Replace('/', '\\').Trim();
                        if (path.Length == 0) continue;
                        // Rooted paths and any path containing ".." are dropped, so a conflict
                        // check can only look under the game folder.
                        if (Path.IsPathRooted(path) || path.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                        mod.Conflicts.Add(path);
                    }
                }

                string problem = Problem(mod, download != null);
                // The duplicate check only runs on entries that otherwise pass. The first valid
                // entry with an id is kept, and later ones with the same id are reported.
                if (problem == null && !ids.Add(mod.Id)) problem = "the id is used twice";
                if (problem != null)
                {
                    // The label falls back from the name to the id, and then to "an entry".
                    skipped.Add((mod.Name.Length > 0 ? mod.Name : (mod.Id.Length > 0 ? mod.Id : "an entry"))
                        + ": " + problem);
                    continue;
                }
                // Image and page links that are not allowed are blanked rather than rejecting the
                // whole entry.
                if (!AllowedUrl(mod.Image)) mod.Image = "";
                if (!AllowedUrl(mod.Page)) mod.Page = "";
                result.Add(mod);
            }
            return result;
        }

        /// <summary>
        /// Returns the first problem found, or null when the entry is usable. The download checks
        /// run only when the entry has a download object.
        /// </summary>
        static string Problem(MarketMod mod, bool hasDownload)
        {
            if (!IdPattern.IsMatch(mod.Id))
                return "the id must be lower case letters, digits, dots, dashes or underscores";
            if (mod.Name.Length == 0) return "no name";
            // An entry may be a direct download or a Nexus file, but not both.
            if (mod.FromDownloads && hasDownload) return "it has both a download and a Nexus file";
            if (!hasDownload)
            {
                // Without a download, an entry needs either a page or Nexus data.
                if (mod.Page.Length > 0 || mod.FromDownloads) return null;
                return "neither a download nor a page";
            }
            if (!AllowedUrl(mod.Download)) return "the download must be an https link";
            if (!Sha256Pattern.IsMatch(mod.Sha256)) return "the download has no valid sha256";
            if (mod.Size <= 0 || mod.Size > MaxDownloadBytes) return "the download has no valid size";
            if (mod.Version.Length == 0) return "no version";
            return null;
        }

        static object Value(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Missing keys and null values give "", so every string field of MarketMod stays non-null.
        /// </summary>
        static string Text(Dictionary<string, object> entry, string key)
        {
            var value = Value(entry, key);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        // ---- network -----------------------------------

        static HttpWebRequest Request(string url, int timeoutMs)
        {
            // OR-ing TLS 1.2 into the setting keeps whatever protocols were already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The address is checked before any connection is made.
            if (!AllowedUrl(url)) throw new MarketException("Only https links are used: " + url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "JalsaNex/" + typeof(Market).Assembly.GetName().Version;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        public static byte[] Fetch(string url, int maxBytes, int timeoutMs)
        {
            using (var response = (HttpWebResponse)Request(url, timeoutMs).GetResponse())
            {
                // The request follows redirects, so the final address is checked again. A redirect
                // to plain http fails here, once the response has arrived.
                if (!AllowedUrl(response.ResponseUri.AbsoluteUri))
                    throw new MarketException("The link led to a plain http address.");
                using (Stream stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    var block = new byte[16384];
                    int read;
                    while ((read = stream.Read(block, 0, block.Length)) > 0)
                    {
                        memory.Write(block, 0, read);
                        // The size is checked after each 16 KiB block. The read stops within one
                        // block of maxBytes and never returns more than maxBytes.
                        if (memory.Length > maxBytes) throw new MarketException("The file is larger than expected.");
                    }
                    return memory.ToArray();
                }
            }
        }

        public static string FetchList(string url)
        {
            byte[] data = Fetch(url, MaxListBytes, 15000);
            // Skips a UTF-8 byte order mark (EF BB BF) so the JSON parser sees text that starts at
            // the "{".
            int offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(data, offset, data.Length - offset);
        }

        // Cached by URL; previews and icons do not change often
        public static byte[] Picture(string url)
        {
            string folder = Path.Combine(DataFolder, "Cache");
            // The cache file name is the first 32 hex digits of the URL's SHA-256, plus ".img".
            string name = Hash(Encoding.UTF8.GetBytes(url)).Substring(0, 32) + ".img";
            string path = Path.Combine(folder, name);
            // A cached file is returned without any network call, so it is never refreshed.
            if (File.Exists(path)) return File.ReadAllBytes(path);
            byte[] data = Fetch(url, 8 * 1024 * 1024, 20000);
            // A failure to write the cache is ignored, and the fetched bytes are still returned.
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, data);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return data;
        }

        // ---- downloads -----------------------------------

        static string Hash(byte[] data)
        {
            // Lower-case hex without dashes, the same form that Sha256Pattern accepts from the
            // list.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // Downloads the zip into the folder, checking size and
        // SHA-256. The part file is only renamed when the whole
        // thing matches; a mismatch deletes it.
        public static string Download(MarketMod mod, string folder,
                                      Action<long, long> progress)
        {
            // Problem has already required an https link, a valid hash and a size for listed
            // entries with a download.
            if (!mod.CanInstall) throw new MarketException(mod.Name + " has no download.");
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, mod.Id + ".zip");
            string part = zip + ".part";
            try
            {
                using (var response = (HttpWebResponse)Request(mod.Download, 30000).GetResponse())
                {
                    if (!AllowedUrl(response.ResponseUri.AbsoluteUri))
                        throw new MarketException("The download led to a plain http address.");
                    // A declared Content-Length that differs from the listed size fails before
                    // anything is written. An unknown length (-1) leaves the check to the byte
                    // count below.
                    if (response.ContentLength > 0 && response.ContentLength != mod.Size)
                        throw new MarketException("The server offers " + Size(response.ContentLength)
                            + ", the list says " + Size(mod.Size) + ".");
                    using (Stream input = response.GetResponseStream())
                    using (var output = new FileStream(part, FileMode.Create, FileAccess.Write))
                    using (var sha = SHA256.Create())
                    {
                        var block = new byte[65536];
                        long done = 0;
                        int last = Environment.TickCount;
                        int read;
                        while ((read = input.Read(block, 0, block.Length)) > 0)
                        {
                            done += read;
                            // Stops as soon as more bytes arrive than the list announced.
                            if (done > mod.Size)
                                throw new MarketException("The download is larger than the list says.");
                            output.Write(block, 0, read);
                            // The hash is built block by block while writing, so the file is never
                            // read a second time.
                            sha.TransformBlock(block, 0, read, null, 0);
                            // Progress is reported at most every 100 ms, plus once at the end. The
                            // int subtraction of TickCount values still gives the elapsed time
                            // across its wrap.
                            if (Environment.TickCount - last >= 100)
                            {
                                last = Environment.TickCount;
                                progress(done, mod.Size);
                            }
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        progress(done, mod.Size);
                        // A body that ends early, for example on a dropped connection, fails here
                        // before the hash is even compared.
                        if (done != mod.Size)
                            throw new MarketException("The download stopped at "
                                + Size(done) + " of " + Size(mod.Size) + ".");
                        string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (got != mod.Sha256)
                            throw new MarketException("The download failed its SHA-256 check. Nothing was installed.");
                    }
                }
                // An earlier zip with the same id is replaced only after every check has passed.
                if (File.Exists(zip)) File.Delete(zip);
                File.Move(part, zip);
                return zip;
            }
            catch (WebException error)
            {
                // Only WebException is rewrapped. MarketException and file errors pass through
                // unchanged.
                throw new MarketException("Could not download " + mod.Name + ": " + error.Message);
            }
            finally
            {
                // Runs on every exit. After a successful Move the part file is gone, so only
                // failed attempts leave something to delete here.
                if (File.Exists(part)) File.Delete(part);
            }
        }

        /// <summary>
        /// Examples: 512 gives "512 B"; 3,670,016 gives "3.5 MB" (one decimal below 10 MB);
        /// 52,428,800 gives "50 MB".
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            if (bytes < 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024)).ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Compares numeric parts split on dots, dashes and spaces, with missing parts counting as
        /// 0. So "1.10" beats "1.9", and "1.2" equals "1.2.0".
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] left = (a ?? "").Split('.', '-', ' ');
            string[] right = (b ?? "").Split('.', '-', ' ');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int x = i < left.Length ? Leading(left[i]) : 0;
                int y = i < right.Length ? Leading(right[i]) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        static int Leading(string part)
        {
            int value = 0;
            foreach (char c in part)
            {
                // Only leading digits count, so "2b" reads as 2 and "beta" as 0. Stopping above
                // 100,000,000 keeps value*10+9 under int's maximum.
                if (c < '0' || c > '9' || value > 100000000) break;
                value = value * 10 + (c - '0');
            }
            return value;
        }

        // ---- installed ---------------------------------

        static string Folder(string game, string id)
        {
            return Path.Combine(Mods.ModsRoot(game), id);
        }

        // Null when the folder is not one we installed
        public static string InstalledVersion(string game, string id)
        {
            // Returns null when there is no market.ini, and "" when the record has no Version
            // line. Callers treat only null as "not installed from the market".
            string path = Path.Combine(Folder(game, id), RecordFile);
            if (!File.Exists(path)) return null;
            foreach (var entry in IniFile.Load(path).Entries())
                if (entry.Key.Equals("Version", StringComparison.OrdinalIgnoreCase)) return entry.Value;
            return "";
        }

        // ---- Nexus Mods downloads -----------------------

        public static string DownloadsFolder()
        {
            IntPtr path;
            // When the shell call returns nonzero, falls back to a Downloads folder under the user
            // profile.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out path) != 0)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // The string is copied out first, and the buffer is freed in finally either way.
            try { return Marshal.PtrToStringUni(path); }
            finally { Marshal.FreeCoTaskMem(path); }
        }

        // The version in a Nexus Mods file name, when the name is
        // this mod's. Null otherwise.
        public static string NexusVersion(MarketMod mod, string fileName)
        {
            Match match = NexusName.Match(fileName);
            // Matches only when the file's mod number equals NexusMod. A mod without Nexus data
            // never matches.
            if (!match.Success || !mod.FromDownloads
                || match.Groups["mod"].Value != mod.NexusMod.ToString(CultureInfo.InvariantCulture))
                return null;
            string name = match.Groups["name"].Value.Trim();
            // The name part must equal NexusFile, or start with it followed by a space, ignoring
            // case.
            if (!name.Equals(mod.NexusFile, StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(mod.NexusFile + " ", StringComparison.OrdinalIgnoreCase))
                return null;
            // Dashes in the version become dots, so "1-2" gives "1.2".
            return match.Groups["version"].Value.Replace('-', '.');
        }

        public static List<LocalDownload> FindDownloads(MarketMod mod, string folder)
        {
            var found = new List<LocalDownload>();
            if (!mod.FromDownloads || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return found;
            foreach (string file in Directory.GetFiles(folder, "*.zip"))
            {
                string version = NexusVersion(mod, Path.GetFileName(file));
                if (version == null) continue;
                var info = new FileInfo(file);
                found.Add(new LocalDownload { Path = file, Version = version, Size = info.Length, Time = info.LastWriteTime });
            }
            // Sorts the highest version first. Files with equal versions are ordered newest write
            // time first.
            found.Sort((a, b) => CompareVersions(a.Version, b.Version) != 0
                ? -CompareVersions(a.Version, b.Version)
                : b.Time.CompareTo(a.Time));
            return found;
        }

        // True when nothing else has the file open and it reads as
        // a zip. A download that is still writing cannot be opened
        // this way.
        public static bool Complete(string zip)
        {
            try
            {
                // Opening with FileShare.None fails while another handle is open, and that
                // IOException gives false.
                using (new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                using (ZipFile.OpenRead(zip)) { return true; }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (InvalidDataException) { return false; }
        }

        public static List<string> Conflicts(string game, MarketMod mod)
        {
            var found = new List<string>();
            // Returns the listed conflict paths that exist as files under the game folder.
            foreach (string path in mod.Conflicts)
                if (File.Exists(Path.Combine(game, path))) found.Add(path);
            return found;
        }

        // Unpacks a zip into the mods folder with the market's record
        // of it, keeping the user's enabled state.
        public static void Install(string game, MarketMod mod, string zip)
        {
            // Records the list's version, download link and hash, and reports no progress.
            Install(game, mod, zip, mod.Version, mod.Download, mod.Sha256, null);
        }

        public static void Install(string game, MarketMod mod, string zip,
                                   string version, string source, string sha256,
                                   Action<string, long, long> progress)
        {
            Mods.RefuseWhileRunning(game);

            // Room for the zip's uncompressed size and the files
            // put in place afterwards
            long needed = 0;
            try
            {
                // needed is the sum of the entries' uncompressed sizes. The check below adds 256
                // MiB, so content of 300 MiB needs 556 MiB free.
                using (var archive = ZipFile.OpenRead(zip))
                    foreach (var entry in archive.Entries) needed += entry.Length;
            }
            catch (InvalidDataException)
            {
                // An unreadable zip is reported as a download that is still unfinished.
                throw new MarketException(Path.GetFileName(zip) + " is incomplete. Wait for the download to finish.");
            }
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(game))).AvailableFreeSpace;
            if (free < needed + 256L * 1024 * 1024)
                throw new MarketException(mod.Name + " needs " + Size(needed + 256L * 1024 * 1024)
                    + " free on the game's drive; it has " + Size(free) + ".");

            string destination = Folder(game, mod.Id);
            string incoming = Path.Combine(Mods.ModsRoot(game), "_incoming_" + mod.Id);
            // A mods folder without a market.ini record is refused and left untouched.
            if (Directory.Exists(destination) && InstalledVersion(game, mod.Id) == null)
                throw new ModException("mods\\" + mod.Id + " exists but was not installed from the market.");
            // A staging folder left from an earlier attempt is cleared first, so the extraction
            // starts empty.
            if (Directory.Exists(incoming)) Directory.Delete(incoming, true);

            // Extracting into staging leaves the current install intact if the extraction fails.
            Mods.ExtractZip(game, zip, incoming,
                progress == null ? (Action<long, long>)null : delegate(long done, long total)
                { progress("Unpacking", done, total); });

            // Record who gave the mod to us, next to the version the
            // market announced
            if (!File.Exists(Path.Combine(incoming, "mod.ini")))
                File.WriteAllLines(Path.Combine(incoming, "mod.ini"), new[] {
                    "[Mod]",
                    "Name=" + OneLine(mod.Name),
                    "Author=" + OneLine(mod.Author),
                    "Version=" + OneLine(version),
                    "Description=" + OneLine(mod.Summary.Length > 0 ? mod.Summary : mod.Description)
                }, new UTF8Encoding(false));
            // market.ini is always written. It is the marker that InstalledVersion and Remove rely
            // on.
            File.WriteAllLines(Path.Combine(incoming, RecordFile), new[] {
                "[Market]",
                "Id=" + mod.Id,
                "Version=" + OneLine(version),
                "Sha256=" + sha256,
                "Source=" + OneLine(source),
                "Installed=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            }, new UTF8Encoding(false));

            // A new install starts enabled, while a reinstall keeps the previous state. An enabled
            // copy is disabled before its folder is deleted.
            bool enabled = true;
            ModInfo existing = Find(game, mod.Id);
            if (existing != null)
            {
                enabled = existing.Enabled;
                if (existing.Enabled) Mods.Disable(game, existing);
                Directory.Delete(destination, true);
            }
            // The move into place happens after the old folder is gone, since Directory.Move
            // cannot overwrite an existing folder.
            Directory.Move(incoming, destination);

            // A mod that was off stays off after the update.
            if (!enabled) return;
            try
            {
                Mods.Enable(game, Find(game, mod.Id),
                    progress == null ? (Action<int, int>)null : delegate(int done, int total)
                    { progress("Putting files in place", done, total); });
            }
            catch (ModException error)
            {
                // At this point the folder is already in place and only enabling failed, which the
                // message states.
                throw new ModException(mod.Name + " is installed but stays off. " + error.Message);
            }
        }

        // Removes a market mod from the mods folder. Mods copied in by
        // hand are not touched.
        public static void Remove(string game, string id)
        {
            // Without the market record, the folder is treated as hand-copied and is left alone.
            if (InstalledVersion(game, id) == null)
                throw new ModException(id + " was not installed from the Market. Switch it off under Installed.");
            ModInfo mod = Find(game, id);
            // The mod is disabled before its folder is deleted.
            if (mod != null && mod.Enabled) Mods.Disable(game, mod);
            Directory.Delete(Folder(game, id), true);
        }

        static ModInfo Find(string game, string id)
        {
            return Mods.LoadMods(game).Find(delegate(ModInfo m)
            {
                return m.Id.Equals(id, StringComparison.OrdinalIgnoreCase);
            });
        }

        static string OneLine(string text)
        {
            // Null gives "", and line breaks become spaces: "A\r\nB" gives "A  B".
            return (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }

    /// <summary>
    /// One row of the market list. Art raises PropertyChanged so a picture that arrives after the
    /// row is built still reaches the view.
    /// </summary>
    public sealed class MarketRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public MarketMod Mod { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Summary { get; set; }
        public string Badge { get; set; }
        public Visibility BadgeVisibility { get; set; }
        Brush art;
        public Brush Art
        {
            get { return art; }
            set { art = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Art")); }
        }
    }
}
