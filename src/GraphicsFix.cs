namespace JalsaNex;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Puts dgVoodoo's d3d8.dll and dgVoodoo.conf into the game's folder, from a
/// release downloaded once and checked against pinned fingerprints.
///
/// Only files it put there itself, and that are still unchanged, are ever
/// removed; a d3d8.dll of the player's own is left exactly as it is.
/// </summary>
public static class GraphicsFix
{
    /// <summary>
    /// None: no d3d8.dll in the folder. Ours: the one Apply recorded, still unchanged. Other: any
    /// other d3d8.dll.
    /// </summary>
    public enum Kind { None, Ours, Other }

    /// <summary>One dgVoodoo release and its fingerprints.</summary>
    public sealed class Release
    {
        public string Name;
        public string ZipUrl;
        public long ZipSize;
        public string ZipSha256;
        public string DllEntry;
        public string DllSha256;
        public string ConfEntry;
    }

    /// <summary>
    /// The pinned release: its download is checked by length and SHA-256, and
    /// the D3D8.dll inside it by SHA-256.
    /// </summary>
    public static readonly Release Official = new Release
    {
        Name = "dgVoodoo 2.87.3",
        ZipUrl = "https://github.com/dege-diosg/dgVoodoo2/releases/download/v2.87.3/dgVoodoo2_87_3.zip",
        ZipSize = 9082391,
        ZipSha256 =
            "6fb954bed55bf70e948c5045a663a9df31ea206faf105e327bafe46c318f867f",
        DllEntry = "MS/x86/D3D8.dll",
        DllSha256 =
            "2fe0314195d0caf2c72c5496352c4235858b0f104a3a2b0d88832f15f76faf57",
        ConfEntry = "dgVoodoo.conf"
    };

    /// <summary>The release in use.</summary>
    public static Release Use = Official;

    /// <summary>
    /// Where downloaded releases are kept, well away from the game's folder.
    /// </summary>
    public static string CacheRoot = Path.Combine(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalsaNex"),
        "Graphics");

    private static bool downloading;
    private static readonly object Gate = new object();

    /// <summary>
    /// One folder per release name, such as "dgVoodoo-2.87.3", so releases never overwrite each
    /// other.
    /// </summary>
    private static string CacheFolder =>
        Path.Combine(CacheRoot, Use.Name.Replace(' ', '-'));

    public static bool Cached
    {
        get
        {
            string dll = Path.Combine(CacheFolder, "d3d8.dll");
            // Hashes the cached dll again on every call, so a damaged cache counts as not
            // downloaded.
            return File.Exists(dll) &&
                   File.Exists(Path.Combine(CacheFolder, "dgVoodoo.conf")) &&
                   Sha256File(dll) == Use.DllSha256;
        }
    }

    /// <summary>
    /// Fetches and verifies the release into our cache. Returns null on
    /// success, or what went wrong.
    /// </summary>
    public static string Download()
    {
        lock (Gate)
        {
            // A second caller gets an answer at once instead of waiting. The flag is cleared in
            // finally on every path.
            if (downloading)
            {
                return "already downloading";
            }
            downloading = true;
        }
        try
        {
            if (Cached)
            {
                return null;
            }
            var url = new Uri(Use.ZipUrl);
            // https only, or a loopback address.
            if (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
            {
                return "not https";
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "JalsaNex";

            // Bounded by the release's own size.
            byte[] zip;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var body = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[65536];
                int got;
                while ((got = body.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, got);
                    // Stops as soon as the body passes ZipSize, so an oversized body is never held
                    // in full.
                    if (buffer.Length > Use.ZipSize)
                    {
                        return "the download is bigger than the release";
                    }
                }
                zip = buffer.ToArray();
            }
            // Both sides are lower-case hex, so a plain string comparison holds.
            if (zip.Length != Use.ZipSize || Sha256(zip) != Use.ZipSha256)
            {
                return "the download is not the release it should be";
            }
            byte[] dll = null;
            byte[] conf = null;
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry names match with either slash and in any case. If an entry appears
                    // twice, the last one wins.
                    string name = entry.FullName.Replace('\\', '/');
                    if (name.Equals(Use.DllEntry, StringComparison.OrdinalIgnoreCase))
                    {
                        dll = Read(entry);
                    }
                    else if (name.Equals(Use.ConfEntry, StringComparison.OrdinalIgnoreCase))
                    {
                        conf = Read(entry);
                    }
                }
            }
            // The archive's own hash above already covers the config; only the dll is hashed
            // again.
            if (dll == null || conf == null || Sha256(dll) != Use.DllSha256)
            {
                return "the release does not have the expected D3D8.dll";
            }

            // Our own directory: the launcher never writes into the game's.
            string work = CacheFolder + ".tmp";
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            Directory.CreateDirectory(work);
            File.WriteAllBytes(Path.Combine(work, "d3d8.dll"), dll);
            File.WriteAllBytes(Path.Combine(work, "dgVoodoo.conf"), conf);
            if (Directory.Exists(CacheFolder))
            {
                Directory.Delete(CacheFolder, true);
            }
            Directory.Move(work, CacheFolder);
            return null;
        }
        catch (WebException exception)
        {
            return exception.Message;
        }
        catch (IOException exception)
        {
            return exception.Message;
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        catch (UnauthorizedAccessException exception)
        {
            return exception.Message;
        }
        finally
        {
            lock (Gate)
            {
                downloading = false;
            }
        }
    }

    private static byte[] Read(ZipArchiveEntry entry)
    {
        using (var stream = entry.Open())
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// The record of what Apply put in: one `name digest` line per file.
    /// </summary>
    private static string StateFile(string game) =>
        Path.Combine(Path.Combine(game, "JalsaNex"), "graphics.txt");

    private static Dictionary<string, string> State(string game)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string file = StateFile(game);
        if (File.Exists(file))
        {
            foreach (string line in File.ReadAllLines(file))
            {
                // Lines that do not split into exactly two fields are ignored.
                string[] pair = line.Trim().Split(' ');
                if (pair.Length == 2)
                {
                    result[pair[0]] = pair[1];
                }
            }
        }
        return result;
    }

    private static bool Unchanged(string game, string name,
        Dictionary<string, string> state)
    {
        string path = Path.Combine(game, name);
        // With no recorded digest the file is not ours, so a file without a record is never
        // removed.
        return state.TryGetValue(name, out string digest) &&
               File.Exists(path) && Sha256File(path) == digest;
    }

    public static Kind Current(string game)
    {
        if (!File.Exists(Path.Combine(game, "d3d8.dll")))
        {
            return Kind.None;
        }
        // Ours only while it is still the file we recorded putting there: a
        // player who replaced it owns it from that moment on.
        if (!Unchanged(game, "d3d8.dll", State(game)))
        {
            return Kind.Other;
        }
        return Kind.Ours;
    }

    public static string Describe(string game)
    {
        switch (Current(game))
        {
            case Kind.Ours:
                return "In place: " + Use.Name + ", DirectX 11.";
            case Kind.Other:
                return "This game folder has its own d3d8.dll. It is left alone.";
            default:
                // The "9 MB" matches ZipSize and must change with it.
                return Cached
                    ? "Ready. Put in when IGI 2 starts."
                    : "Downloads once (9 MB), put in when IGI 2 starts.";
        }
    }

    /// <summary>
    /// Puts the cached release into the game folder. Only writes what the
    /// player does not already have; the launcher must have called Download
    /// first. Returns whether the fix is (now) in place.
    ///
    /// dgVoodoo's own config goes in with its watermark off.
    /// </summary>
    public static bool Apply(string game, out string note)
    {
        note = null;
        try
        {
            Kind already = Current(game);
            if (already == Kind.Other)
            {
                note = "own d3d8.dll kept";
                return false;
            }
            if (already == Kind.Ours)
            {
                // Already here.
                return true;
            }
            if (!Cached)
            {
                note = "graphics fix not downloaded yet";
                return false;
            }
            var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string dll = Path.Combine(CacheFolder, "d3d8.dll");
            // The digest is taken from the cached copy. The copy has the same bytes, so Current
            // then reports Ours.
            state["d3d8.dll"] = Sha256File(dll);
            File.Copy(dll, Path.Combine(game, "d3d8.dll"), true);

            string conf = Path.Combine(game, "dgVoodoo.conf");
            // An existing config belongs to the player. It is neither overwritten nor recorded, so
            // Remove leaves it too.
            if (!File.Exists(conf))
            {
                byte[] text = Quiet(File.ReadAllBytes(
                    Path.Combine(CacheFolder, "dgVoodoo.conf")));
                File.WriteAllBytes(conf, text);
                // Records the digest of the changed text, since that is what is on disk.
                state["dgVoodoo.conf"] = Sha256(text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile(game)));
            var rows = new List<string>();
            foreach (var pair in state)
            {
                rows.Add(pair.Key + " " + pair.Value);
            }
            // Written last, after the files it describes.
            File.WriteAllLines(StateFile(game), rows.ToArray());
            return true;
        }
        catch (IOException exception)
        {
            note = "graphics fix not put in: " + exception.Message;
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            note = "graphics fix not put in: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The config with dgVoodoo's own watermark off. Latin-1 throughout, so
    /// every other byte comes back exactly as it was.
    /// </summary>
    public static byte[] Quiet(byte[] conf)
    {
        // Latin-1 maps bytes 0..255 to the same code points and back. `  dgVoodooWatermark = true`
        // becomes `  dgVoodooWatermark = false`, with the spacing kept.
        string text = Encoding.GetEncoding(28591).GetString(conf);
        text = Regex.Replace(text, @"(?m)^(\s*dgVoodooWatermark\s*=\s*)\S+", "${1}false");
        return Encoding.GetEncoding(28591).GetBytes(text);
    }

    /// <summary>
    /// Takes out the files we put in, as long as they are unchanged, so a
    /// player's own files are never touched.
    /// </summary>
    public static void Remove(string game)
    {
        var state = State(game);
        foreach (string name in new[] { "d3d8.dll", "dgVoodoo.conf" })
        {
            if (Unchanged(game, name, state))
            {
                File.Delete(Path.Combine(game, name));
            }
        }
        // The record is deleted even when files were kept, so those files count as the player's
        // from then on.
        if (File.Exists(StateFile(game)))
        {
            File.Delete(StateFile(game));
        }
    }

    /// <summary>
    /// Same format as Sha256, so the two compare as strings.
    /// </summary>
    private static string Sha256File(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            var text = new StringBuilder();
            foreach (byte value in sha.ComputeHash(stream))
            {
                text.Append(value.ToString("x2"));
            }
            return text.ToString();
        }
    }

    /// <summary>Lower-case hex SHA-256 of the bytes.</summary>
    public static string Sha256(byte[] data)
    {
        using (var sha = SHA256.Create())
        {
            var text = new StringBuilder();
            foreach (byte value in sha.ComputeHash(data))
            {
                text.Append(value.ToString("x2"));
            }
            return text.ToString();
        }
    }
}
