/*
 * Helpers for the game folder and for the start-up script the launcher edits. Game checks the
 * folder and whether the game is running, and reads the master server from IGI2Patch.ini. It reads
 * and rewrites the player name in networkconfig.cfg, builds the join command line, starts programs
 * and parses server addresses. GameConfig parses config.qvm into a kept header, name and text
 * tables, a list of calls and a trailer. Callers edit the calls through the setters or Bind, then
 * Save lays the file out again with fresh offsets and returns the bytes for the caller to write.
 * Names added while editing grow the name table that Save writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalsaNex;

public static class Game
{
    public const string ExeName = "igi2.exe";

    // Used when IGI2Patch.ini names no master server.
    public const string DefaultMaster = "master.exsurge.net";
    public const int DefaultMasterPort = 28900;
    /// <summary>
    /// The port ParseAddress uses when the text gives none.
    /// </summary>
    public const int DefaultServerPort = 26001;
    /// <summary>
    /// Clean applies these limits in CleanName, SetConfiguredName and JoinArguments.
    /// </summary>
    public const int MaxNameLength = 20;
    public const int MaxPasswordLength = 8;

    public static bool IsGameFolder(string folder)
    {
        // Null or empty gives false; otherwise the folder counts only if igi2.exe is in it.
        return !String.IsNullOrEmpty(folder) && System.IO.File.Exists(Path.Combine(folder, ExeName));
    }

    public static bool IsRunning()
    {
        // The game counts as running when its named mutex exists. The handle is opened only to
        // test for it and is disposed at once.
        Mutex m;
        try
        {
            if (!Mutex.TryOpenExisting("InnerloopGameMUTEX", out m))
                return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied means the mutex exists but belongs to another user or session, so the
            // game is running.
            return true;
        }
        m.Dispose();
        return true;
    }

    // The master server named in the [MultiplayerPatch] section of IGI2Patch.ini, else
    // the defaults. The last value in the file wins.
    public static void MasterServer(string folder, out string host, out int port)
    {
        // The defaults are set first, so both early returns and a file without the keys leave them
        // in place.
        host = DefaultMaster;
        port = DefaultMasterPort;
        string ini = folder == null ? null : Path.Combine(folder, "IGI2Patch.ini");
        if (ini == null || !File.Exists(ini))
            return;
        string section = "";
        foreach (var raw in File.ReadAllLines(ini, GameSpy.Text))
        {
            string line = raw;
            // A semicolon anywhere ends the useful part of the line, so a value cannot contain
            // one.
            int semi = line.IndexOf(';');
            if (semi >= 0)
                line = line.Substring(0, semi);
            line = line.Trim();
            // Each section header changes the current section; keys are taken only while it is
            // MultiplayerPatch, in any case.
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            // Skips lines without '=' and lines whose key would be empty.
            if (eq <= 0)
                continue;
            if (!section.Equals("MultiplayerPatch", StringComparison.OrdinalIgnoreCase))
                continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();
            // An empty host value is ignored and the earlier or default host stays.
            if (key.Equals("GSMSListRequestHostName", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                host = value;
            else if (key.Equals("GSMSListRequestHostPort", StringComparison.OrdinalIgnoreCase))
            {
                int p;
                // NumberStyles.None accepts digits only, with no sign or spaces. "28900" is taken,
                // while "+28900" or "70000" are refused and the earlier port stays.
                if (Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out p) && p > 0 && p <= 65535)
                    port = p;
            }
        }
    }

    public static string ConfiguredName(string folder)
    {
        // Empty when the folder is null, the file is missing or no declaration is found.
        string cfg = folder == null ? null : Path.Combine(folder, "networkconfig.cfg");
        if (cfg == null || !File.Exists(cfg))
            return "";
        // Matches a line such as `  LO PlayerName ( "[AB]Joe" );`, in any case. Group 1 is the
        // text up to the next double quote, and the first matching line wins. That example gives
        // "[AB]Joe", which CleanName turns into "Joe".
        var declaration = new Regex("^\\s*lo\\s+playername\\s*\\(\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        foreach (var line in File.ReadAllLines(cfg, GameSpy.Text))
        {
            var m = declaration.Match(line);
            if (m.Success)
                return CleanName(m.Groups[1].Value);
        }
        return "";
    }

    // Drops a leading tag in brackets and any other brackets, then cleans the name.
    public static string CleanName(string text)
    {
        string name = (text ?? "").Trim();
        // One leading tag of 2 to 4 letters or digits goes, then any brackets that are left.
        // "[ABC]Jo[e]" becomes "Jo[e]" and then "Joe".
        name = Regex.Replace(name, "^\\[[A-Za-z0-9]{2,4}\\]", "");
        name = name.Replace("[", "").Replace("]", "");
        return Clean(name, MaxNameLength);
    }

    // True when the file was changed.
    public static bool SetConfiguredName(string folder, string name)
    {
        // The name is cleaned before writing. A name that is empty after cleaning writes nothing
        // and returns false.
        string value = Clean(name, MaxNameLength);
        string cfg = Path.Combine(folder, "networkconfig.cfg");
        if (value.Length == 0 || !File.Exists(cfg))
            return false;
        // Every declaration is rewritten, not only the first.
        var declaration = new Regex("^(\\s*lo\\s+playername\\s*\\(\\s*\")([^\"]*)(\".*)$", RegexOptions.IgnoreCase);
        // Read and written with the same GameSpy.Text encoding, so the other lines keep their
        // bytes.
        string text = File.ReadAllText(cfg, GameSpy.Text);
        // CRLF when the file has any, else LF. The file is split and joined with that ending, so
        // untouched lines come back as they were.
        string ending = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(new[] { ending }, StringSplitOptions.None);
        bool found = false;
        bool changed = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var m = declaration.Match(lines[i]);
            if (m.Success)
            {
                found = true;
                if (m.Groups[2].Value != value)
                {
                    // Group 1 keeps everything up to the opening quote and group 3 everything from
                    // the closing quote, so only the quoted name changes.
                    lines[i] = m.Groups[1].Value + value + m.Groups[3].Value;
                    changed = true;
                }
            }
        }
        if (!found)
        {
            // With no declaration one is appended, after a line break if the file does not already
            // end in one. "a" with LF endings becomes "a\nlo playername(\"Joe\");\n".
            text = text + (text.Length > 0 && !text.EndsWith(ending) ? ending : "") + "lo playername(\"" + value + "\");" + ending;
            changed = true;
        }
        else
            text = String.Join(ending, lines);
        // An unchanged file is not rewritten.
        if (changed)
            File.WriteAllText(cfg, text, GameSpy.Text);
        return changed;
    }

    /// <summary>
    /// Control characters below 32 and double quotes are dropped, because the name is written
    /// between double quotes in the cfg and on the command line. The result is trimmed, cut to
    /// maxLength and trimmed again at the end. "  Jo\"e\t " becomes "Joe".
    /// </summary>
    public static string Clean(string text, int maxLength)
    {
        var builder = new StringBuilder();
        string t = text ?? "";
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            // No control characters and no double quotes.
            if (c >= 32 && c != '"')
                builder.Append(c);
        }
        string trimmed = builder.ToString().Trim();
        if (trimmed.Length <= maxLength)
            return trimmed;
        return trimmed.Substring(0, maxLength).TrimEnd();
    }

    public static bool IsVersion13(string version)
    {
        // Only "1.3" after trimming counts; "1.30" or "1.3.1" do not.
        return (version ?? "").Trim() == "1.3";
    }

    // The command line that joins a server; Nx13Server marks a 1.3 server.
    public static string JoinArguments(System.Net.IPEndPoint server, string player, string password, bool windowed, bool server13 = false)
    {
        var switches = new List<string>();
        if (windowed)
            switches.Add("Window");
        switches.Add("IP" + server.Address?.ToString());
        switches.Add("Port" + server.Port.ToString(CultureInfo.InvariantCulture));
        switches.Add("Level3");
        switches.Add("Player\"" + Clean(player, MaxNameLength) + "\"");
        string pass = Clean(password, MaxPasswordLength);
        // A password that is empty after cleaning, and so at most 8 characters, adds no switch.
        if (pass.Length > 0)
            switches.Add("Password\"" + pass + "\"");
        if (server13)
            switches.Add("Nx13Server");
        return String.Join(" ", switches.ToArray());
    }

    public static Process Start(string folder, string program, string arguments)
    {
        // The program is taken relative to the folder, which is also the working directory.
        // UseShellExecute goes through the shell rather than starting the file directly.
        var psi = new ProcessStartInfo(Path.Combine(folder, program), arguments);
        psi.WorkingDirectory = folder;
        psi.UseShellExecute = true;
        return Process.Start(psi);
    }

    // Major and minor of the executable's file version; empty when both are zero.
    public static string ExeVersion(string folder)
    {
        var info = FileVersionInfo.GetVersionInfo(Path.Combine(folder, ExeName));
        if (info.FileMajorPart == 0 && info.FileMinorPart == 0)
            return "";
        return info.FileMajorPart.ToString(CultureInfo.InvariantCulture) + "." + info.FileMinorPart.ToString(CultureInfo.InvariantCulture);
    }

    // A long path shortened to the drive, an ellipsis and the last two names.
    public static string ShortPath(string path, int max)
    {
        // Null and paths within max come back unchanged, as do paths with fewer than four parts.
        // "C:\Games\IGI 2\Covert\igi2.exe" with max 20 gives "C:\...\Covert\igi2.exe", which can
        // still be longer than max.
        if (path == null || path.Length <= max)
            return path;
        var parts = path.Split('\\');
        if (parts.Length < 4)
            return path;
        return parts[0] + "\\...\\" + parts[parts.Length - 2] + "\\" + parts[parts.Length - 1];
    }

    // The game's editor, in the tools folder or in the root; null when neither has it.
    public static string EditorProgram(string folder)
    {
        // The tools folder is checked first. The path returned is relative, ready for Start to
        // join to the folder.
        if (System.IO.File.Exists(Path.Combine(folder, "tools\\igi2ed.exe")))
            return "tools\\igi2ed.exe";
        if (System.IO.File.Exists(Path.Combine(folder, "igi2ed.exe")))
            return "igi2ed.exe";
        return null;
    }

    // Accepts "host", "host:port" or a literal address; port 26001 when none is given.
    public static System.Net.IPEndPoint ParseAddress(string text)
    {
        string s = (text ?? "").Trim();
        int port = DefaultServerPort;
        int colon = s.LastIndexOf(':');
        if (colon >= 0)
        {
            if (!Int32.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                return null;
            s = s.Substring(0, colon).Trim();
        }
        if (s.Length == 0)
            return null;
        System.Net.IPAddress address;
        if (System.Net.IPAddress.TryParse(s, out address))
        {
            // Only IPv4 literals are accepted; an IPv6 literal gives null.
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            return new System.Net.IPEndPoint(address, port);
        }
        // The lookup can block while the name resolves; a name with only IPv6 addresses gives
        // null.
        try
        {
            // The first IPv4 address of the name.
            foreach (var a in System.Net.Dns.GetHostAddresses(s))
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return new System.Net.IPEndPoint(a, port);
        }
        catch (System.Net.Sockets.SocketException)
        {
            // A name that does not resolve answers no address.
        }
        return null;
    }
}
// The script the game runs at start-up, read and rewritten by the launcher.
//
// The file is an IGI 2 game script: 64 bytes of header, then four tables — a table of
// 4-byte offsets and the names after it, and the same again for quoted strings — and the
// code they point into. The code is a run of `call name(arguments)` statements,
// 0x13 name, 0x07, a count, the 4-byte offsets, then 0x03 and a length and the arguments
// back to back, closed by 0x18; the code ends with a 0 after the last one. The bytes
// after the code are kept whole.
//
// A binding is a GOInRemap(action, device, key) call.
public sealed class GameConfig
{
    /// <summary>
    /// The script's statements in file order. Save writes them in this order, and Bind and the
    /// setters edit this list in place.
    /// </summary>
    public readonly List<Call> Calls = new List<Call>();

    /// <summary>
    /// Save copies the header and overwrites only the fields it lays out, so every other header
    /// byte is kept.
    /// </summary>
    private readonly byte[] header;
    private byte[] trailer;
    /// <summary>
    /// Calls and name arguments refer to names by index, so entries are only ever appended, by
    /// NameIndex, and their order is kept.
    /// </summary>
    private readonly List<string> names = new List<string>();
    /// <summary>
    /// Text arguments refer to these by index. Nothing here adds to the list, so it is written back
    /// as it was read.
    /// </summary>
    private readonly List<string> texts = new List<string>();

    // Latin-1 both ways: the bytes pass through unchanged and the characters are 0..255, so a
    // name or a text survives the reading and the writing.
    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);

    public const string Remap = "GOInRemap";

    /// <summary>
    /// Only Parse creates instances, so the tables and trailer are filled before use.
    /// </summary>
    private GameConfig(byte[] header)
    {
        this.header = header;
    }

    public static string PathOf(string game)
    {
        return Path.Combine(game, "config.qvm");
    }

    public static GameConfig Load(string path)
    {
        return Parse(System.IO.File.ReadAllBytes(path));
    }

    public static GameConfig Parse(byte[] d)
    {
        // At least the 64-byte header, starting with the tag "LOOP".
        if (d.Length < 64 || Latin1.GetString(d, 0, 4) != "LOOP")
            throw new InvalidDataException("not a game script");
        var header = new byte[64];
        Buffer.BlockCopy(d, 0, header, 0, 64);
        var config = new GameConfig(header);

        // Offsets 12, 16 and 20 hold the name offset table, the start of the name data and the
        // table's size in bytes. Offsets 28, 32 and 36 hold the same for texts.
        ReadTable(d, U32(d, 12), U32(d, 16), U32(d, 20), config.names);
        ReadTable(d, U32(d, 28), U32(d, 32), U32(d, 36), config.texts);

        int codeStart = U32(d, 44), codeLength = U32(d, 48);
        if (codeStart + codeLength > d.Length)
            throw new InvalidDataException("code past the end");
        int at = codeStart, end = codeStart + codeLength;
        // Statements are read while the next byte is 0x13. The first other byte must be the
        // closing 0 checked below.
        while (at < end && d[at] == 0x13)
        {
            // The seven bytes are the tag, the name index, 0x07 and the 4-byte argument count.
            if (at + 7 > end || d[at + 2] != 0x07)
                throw new InvalidDataException("unknown statement at " + (at - codeStart));
            var call = new Call { Function = config.Name(d[at + 1]) };
            int count = U32(d, at + 3);
            var offsets = new int[count];
            for (int i = 0; i < count; i++)
                offsets[i] = U32(d, at + 7 + 4 * i);
            int block = at + 7 + 4 * count;
            if (d[block] != 0x03)
                throw new InvalidDataException("no argument block at " + (at - codeStart));
            int size = U32(d, block + 1);
            // Offsets count from the start of the code; the arguments begin after the
            // block's length.
            int origin = block + 5 - codeStart;
            for (int i = 0; i < count; i++)
            {
                int from = offsets[i] - origin;
                // Each argument runs up to the next offset; the last one runs to the end of the
                // block.
                int to = i + 1 < count ? offsets[i + 1] - origin : size;
                if (from < 0 || to > size || to < from)
                    throw new InvalidDataException("bad argument offsets at " + (at - codeStart));
                var argument = new byte[to - from];
                Buffer.BlockCopy(d, block + 5 + from, argument, 0, argument.Length);
                call.Arguments.Add(argument);
            }
            at = block + 5 + size;
            if (d[at] != 0x18)
                throw new InvalidDataException("statement not closed at " + (at - codeStart));
            at++;
            config.Calls.Add(call);
        }
        // Exactly one 0 byte must follow the last statement and end the code.
        if (at != end - 1 || d[at] != 0)
            throw new InvalidDataException("code does not end where the header says");
        // Everything after the code is kept as raw bytes and written back unchanged by Save.
        config.trailer = new byte[d.Length - end];
        Buffer.BlockCopy(d, end, config.trailer, 0, config.trailer.Length);
        return config;
    }

    private static void ReadTable(byte[] d, int table, int data, int size, List<string> into)
    {
        // The table holds size / 4 offsets, each relative to the data start and pointing at a
        // zero-terminated string.
        for (int i = 0; i < size / 4; i++)
        {
            int at = data + U32(d, table + 4 * i);
            int z = Array.IndexOf(d, (byte) 0, at);
            into.Add(Latin1.GetString(d, at, z - at));
        }
    }

    private string Name(int index)
    {
        if (index >= names.Count)
            throw new InvalidDataException("name " + index + " missing");
        return names[index];
    }

    /// <summary>
    /// Everything is rebuilt from the lists in this order: header, name table, name data, text
    /// table, text data, code, trailer. The offsets are recomputed, so names added while editing
    /// move everything after them.
    /// </summary>
    public byte[] Save()
    {
        var nameTable = new MemoryStream();
        var nameData = new MemoryStream();
        Table(names, nameTable, nameData);
        var textTable = new MemoryStream();
        var textData = new MemoryStream();
        Table(texts, textTable, textData);

        var code = new MemoryStream();
        foreach (var call in Calls)
        {
            int index = names.IndexOf(call.Function);
            int count = call.Arguments.Count;
            // The offset of the first argument from the code start, the origin Parse subtracts. A
            // first call with three arguments gives 0 + 7 + 12 + 5 = 24.
            int blockAt = (int) code.Length + 7 + 4 * count + 5;
            code.WriteByte(0x13);
            code.WriteByte((byte) index);
            code.WriteByte(0x07);
            Write32(code, count);
            int offset = blockAt;
            int total = 0;
            foreach (var a in call.Arguments)
            {
                Write32(code, offset);
                offset += a.Length;
                total += a.Length;
            }
            code.WriteByte(0x03);
            Write32(code, total);
            foreach (var a in call.Arguments)
                code.Write(a, 0, a.Length);
            code.WriteByte(0x18);
        }
        // The single closing 0 that Parse requires.
        code.WriteByte(0x00);

        var file = new MemoryStream();
        // The kept header is cloned so Save can run more than once.
        var header = (byte[]) this.header.Clone();
        int at = 64;
        // The data lengths go in 24 and 40, which Parse does not read.
        Put32(header, 12, at); Put32(header, 20, (int) nameTable.Length); at += (int) nameTable.Length;
        Put32(header, 16, at); Put32(header, 24, (int) nameData.Length); at += (int) nameData.Length;
        Put32(header, 28, at); Put32(header, 36, (int) textTable.Length); at += (int) textTable.Length;
        Put32(header, 32, at); Put32(header, 40, (int) textData.Length); at += (int) textData.Length;
        Put32(header, 44, at); Put32(header, 48, (int) code.Length);
        // Offset 60 gets the end of the code, where the trailer begins.
        Put32(header, 60, at + (int) code.Length);

        file.Write(header, 0, header.Length);
        nameTable.WriteTo(file);
        nameData.WriteTo(file);
        textTable.WriteTo(file);
        textData.WriteTo(file);
        code.WriteTo(file);
        file.Write(trailer, 0, trailer.Length);
        return file.ToArray();
    }

    /// <summary>
    /// Offsets count from the start of the data, and each string ends with a 0 byte.
    /// </summary>
    private static void Table(List<string> list, MemoryStream table, MemoryStream data)
    {
        foreach (var text in list)
        {
            Write32(table, (int) data.Length);
            var raw = Latin1.GetBytes(text);
            data.Write(raw, 0, raw.Length);
            data.WriteByte(0);
        }
    }

    /// <summary>
    /// An existing name keeps its index. A new name is appended, and only indices 0 to 254 are
    /// allowed.
    /// </summary>
    private int NameIndex(string name)
    {
        int i = names.IndexOf(name);
        if (i < 0)
        {
            // A name is referenced by a single byte, so the table has a limit.
            if (names.Count >= 255)
                throw new InvalidDataException("no room for another name in config.qvm");
            names.Add(name);
            i = names.Count - 1;
        }
        return i;
    }

    // An argument as text: a name as it is, a number plain, a string between single
    // quotes. Null for a kind it cannot read.
    public static string Describe(GameConfig config, byte[] argument)
    {
        return config.Read(argument);
    }

    /// <summary>
    /// Each kind is matched by length, leading tag and trailing 0. A 0x13 or 0x0F index outside its
    /// table gives null. {0x0A, 0x2C, 0x01, 0} reads as 300, and "R" lets a float read back to the
    /// same value.
    /// </summary>
    public string Read(byte[] argument)
    {
        if (argument.Length == 3 && argument[0] == 0x13 && argument[2] == 0)
            return argument[1] < names.Count ? names[argument[1]] : null;
        if (argument.Length == 3 && argument[0] == 0x09 && argument[2] == 0)
            return argument[1].ToString(CultureInfo.InvariantCulture);
        if (argument.Length == 4 && argument[0] == 0x0A && argument[3] == 0)
            return BitConverter.ToInt16(argument, 1).ToString(CultureInfo.InvariantCulture);
        if (argument.Length == 6 && argument[0] == 0x0B && argument[5] == 0)
            return BitConverter.ToSingle(argument, 1).ToString("R", CultureInfo.InvariantCulture);
        if (argument.Length == 2 && argument[1] == 0 && (argument[0] == 0x15 || argument[0] == 0x16))
            return argument[0] == 0x15 ? "0" : "1";
        if (argument.Length == 3 && argument[0] == 0x0F && argument[2] == 0)
            return argument[1] < texts.Count ? "'" + texts[argument[1]] + "'" : null;
        return null;
    }

    public byte[] NameArgument(string name)
    {
        // This can add the name to the table.
        return new byte[] { 0x13, (byte) NameIndex(name), 0 };
    }

    /// <summary>
    /// 0 and 1 have their own tags, 2 to 255 take one byte and the rest of the 16-bit range takes
    /// two. 300 gives {0x0A, 0x2C, 0x01, 0} and -1 gives {0x0A, 0xFF, 0xFF, 0}. Read turns each
    /// back into the same text.
    /// </summary>
    public static byte[] NumberArgument(int value)
    {
        if (value == 0)
            return new byte[] { 0x15, 0x00 };
        if (value == 1)
            return new byte[] { 0x16, 0x00 };
        // Small values are single bytes.
        if (value > 1 && value < 256)
            return new byte[] { 0x09, (byte) value, 0 };
        // Everything else that fits is 16 bits.
        if (value >= -32768 && value <= 32767)
            return new byte[] { 0x0A, (byte) value, (byte) (value >> 8), 0 };
        throw new ArgumentOutOfRangeException("value");
    }

    public static byte[] FloatArgument(float value)
    {
        // Byte 5 stays 0 from the new array, which is the terminator Read checks.
        var argument = new byte[6];
        argument[0] = 0x0B;
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, argument, 1, 4);
        return argument;
    }

    public Call First(string function)
    {
        // Name matching ignores case here, unlike the exact GOInRemap comparison in Bindings and
        // Bind.
        return Calls.Find(delegate(Call c) { return c.Function.Equals(function, StringComparison.OrdinalIgnoreCase); });
    }

    public string Option(string function, int argument)
    {
        var call = First(function);
        // Null when there is no such call, the index is past the arguments or the kind is
        // unreadable.
        return call != null && argument < call.Arguments.Count ? Read(call.Arguments[argument]) : null;
    }

    public bool SetName(string function, int argument, string name)
    {
        var call = First(function);
        // Only the first matching call is changed, and a missing call or argument is not created.
        if (call == null || argument >= call.Arguments.Count)
            return false;
        call.Arguments[argument] = NameArgument(name);
        return true;
    }

    public bool SetNumber(string function, int argument, int value)
    {
        var call = First(function);
        if (call == null || argument >= call.Arguments.Count)
            return false;
        call.Arguments[argument] = NumberArgument(value);
        return true;
    }

    public bool SetFloat(string function, int argument, float value)
    {
        var call = First(function);
        if (call == null || argument >= call.Arguments.Count)
            return false;
        call.Arguments[argument] = FloatArgument(value);
        return true;
    }

    // Each action with its keys in file order.
    public List<KeyValuePair<string, List<string>>> Bindings()
    {
        var result = new List<KeyValuePair<string, List<string>>>();
        foreach (var call in Calls)
        {
            // Only GOInRemap calls with exactly three arguments count. The device argument is
            // ignored, and a remap with an unreadable action or key is skipped.
            if (call.Function != Remap || call.Arguments.Count != 3)
                continue;
            string action = Read(call.Arguments[0]);
            string key = Read(call.Arguments[2]);
            if (action == null || key == null)
                continue;
            // Actions appear in the order of their first remap, and a key bound twice is listed
            // twice.
            int i = result.FindIndex(delegate(KeyValuePair<string, List<string>> p) { return p.Key == action; });
            if (i < 0)
            {
                result.Add(new KeyValuePair<string, List<string>>(action, new List<string>()));
                i = result.Count - 1;
            }
            result[i].Value.Add(key);
        }
        return result;
    }

    // Replaces every remap the action has, or adds them after the last remap when it had
    // none: one remap per key, in the order given, each naming its device.
    public void Bind(string action, IList<string> keys)
    {
        Func<Call, bool> isRemap = delegate(Call c) { return c.Function == Remap && c.Arguments.Count == 3; };
        // The action's first remap decides the position. Without one, the new remaps go just after
        // the last remap, and a script with no remaps throws.
        int i = Calls.FindIndex(delegate(Call c) { return isRemap(c) && Read(c.Arguments[0]) == action; });
        if (i < 0)
        {
            i = Calls.FindLastIndex(delegate(Call c) { return isRemap(c); }) + 1;
            if (i <= 0)
                throw new InvalidDataException("config.qvm has no key bindings");
        }

        // The action's old remaps go, and so does any remap of one of the new keys; the
        // new remaps go in where the action's first one was.
        var kept = new List<Call>();
        int at = -1;
        // at tracks where position i lands once earlier calls are dropped. With [A k1, B k2, A
        // k3], Bind(A, [k2]) drops all three and leaves [A k2], so B loses k2.
        for (int n = 0; n < Calls.Count; n++)
        {
            if (n == i)
                at = kept.Count;
            var c = Calls[n];
            if (isRemap(c) && (Read(c.Arguments[0]) == action || keys.Contains(Read(c.Arguments[2]))))
                continue;
            kept.Add(c);
        }
        if (at < 0)
            at = kept.Count; // i was the last position, past every call
        Calls.Clear();
        Calls.AddRange(kept);

        var added = new List<Call>();
        foreach (string key in keys)
        {
            var call = new Call { Function = Remap };
            call.Arguments.Add(NameArgument(action));
            // Keys starting with MOUSE_ are put on the mouse device, all others on the keyboard.
            call.Arguments.Add(NameArgument(key.StartsWith("MOUSE_") ? "INPUTPORT_DEVICE_MOUSE" : "INPUTPORT_DEVICE_KEYBOARD"));
            call.Arguments.Add(NameArgument(key));
            added.Add(call);
        }
        // Keys go in in the order given. An empty key list just removes the action's remaps.
        Calls.InsertRange(at, added);
    }

    private static int U32(byte[] d, int at)
    {
        return BitConverter.ToInt32(d, at);
    }

    private static void Put32(byte[] d, int at, int value)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, d, at, 4);
    }

    private static void Write32(Stream s, int value)
    {
        s.Write(BitConverter.GetBytes(value), 0, 4);
    }

    /// <summary>
    /// Function is the name text; each argument is kept as its encoded bytes, tag and trailing 0
    /// included.
    /// </summary>
    public sealed class Call
    {
        public string Function;
        public readonly List<byte[]> Arguments = new List<byte[]>();
    }
}
