using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// One key line of an ini file. Description is the run of ';' comment lines just above the
    /// key, and Default is the value a line of that comment names as "Default: value".
    /// </summary>
    public sealed class IniEntry
    {
        public string Section;
        public string Key;
        public string Value;
        public string Description;
        public string Default;
    }

    /// <summary>
    /// An ini file kept as its lines, so Save writes every line it did not change back byte for
    /// byte: comments, order, blank lines, line endings and a comment after a changed value.
    /// Section and key names match ignoring case; a ';' starts a comment anywhere on a line, and
    /// when a key repeats in its section, the last one wins.
    /// </summary>
    public sealed class IniFile
    {
        // Latin-1 maps every byte to one character and back, so 1252 and UTF-8 files both survive.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private const string DefaultMark = "Default:";

        private readonly string path;
        // Each line with its own line ending, so they join back into the file as it was.
        private readonly List<string> lines = new List<string>();

        private IniFile(string path) { this.path = path; }

        public static IniFile Load(string path)
        {
            var file = new IniFile(path);
            string text = Latin1.GetString(File.ReadAllBytes(path));
            int start = 0;
            while (start < text.Length)
            {
                int end = text.IndexOf('\n', start);
                end = end < 0 ? text.Length : end + 1;
                file.lines.Add(text.Substring(start, end - start));
                start = end;
            }
            return file;
        }

        public static IniFile Create(string path) { return new IniFile(path); }

        public string Get(string section, string key)
        {
            int at = Find(section, key);
            return at < 0 ? null : Split(lines[at])[2].Trim();
        }

        public bool Set(string section, string key, string value)
        {
            int at = Find(section, key);
            if (at < 0) return false;
            string[] parts = Split(lines[at]);
            // The spaces around the old value stay where they were.
            string old = parts[2];
            string lead = old.Substring(0, old.Length - old.TrimStart().Length);
            string trail = old.Substring(old.TrimEnd().Length);
            lines[at] = parts[0] + "=" + lead + value + trail + parts[3];
            return true;
        }

        public void SetOrAdd(string section, string key, string value)
        {
            if (Set(section, key, value)) return;
            string line = key + "=" + value + Ending();
            int last = -1;
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string name = SectionName(lines[i]);
                if (name != null) current = name;
                // After the section's last key, or after its heading when it has none.
                if (current != null && current.Equals(section, StringComparison.OrdinalIgnoreCase) && (name != null || KeyName(lines[i]) != null)) last = i;
            }
            if (last >= 0)
            {
                EndLine(last);
                lines.Insert(last + 1, line);
                return;
            }
            if (lines.Count > 0) EndLine(lines.Count - 1);
            lines.Add("[" + section + "]" + Ending());
            lines.Add(line);
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var line in lines) text.Append(line);
            File.WriteAllBytes(path, Latin1.GetBytes(text.ToString()));
        }

        public IEnumerable<IniEntry> Entries()
        {
            string section = "";
            var comments = new List<string>();
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                string name = SectionName(line);
                string key = KeyName(line);
                if (trimmed.StartsWith(";"))
                {
                    comments.Add(trimmed.TrimStart(';').Trim());
                    continue;
                }
                if (name != null) section = name;
                else if (key != null)
                {
                    string defaultValue = null;
                    foreach (var comment in comments)
                        if (comment.StartsWith(DefaultMark, StringComparison.OrdinalIgnoreCase))
                            defaultValue = comment.Substring(DefaultMark.Length).Trim();
                    yield return new IniEntry
                    {
                        Section = section,
                        Key = key,
                        Value = Split(line)[2].Trim(),
                        Description = string.Join("\n", comments),
                        Default = defaultValue
                    };
                }
                comments.Clear();
            }
        }

        // The index of the last line holding the key in the section, else -1.
        private int Find(string section, string key)
        {
            string current = "";
            int found = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string name = SectionName(lines[i]);
                if (name != null) { current = name; continue; }
                string k = KeyName(lines[i]);
                if (k != null && current.Equals(section, StringComparison.OrdinalIgnoreCase) && k.Equals(key, StringComparison.OrdinalIgnoreCase)) found = i;
            }
            return found;
        }

        private static string SectionName(string line)
        {
            string text = StripComment(line).Trim();
            return text.StartsWith("[") && text.EndsWith("]") ? text.Substring(1, text.Length - 2).Trim() : null;
        }

        private static string KeyName(string line)
        {
            string text = StripComment(line);
            int eq = text.IndexOf('=');
            if (eq < 0) return null;
            string key = text.Substring(0, eq).Trim();
            return key.Length == 0 || key.StartsWith("[") ? null : key;
        }

        private static string StripComment(string line)
        {
            int semi = line.IndexOf(';');
            return semi >= 0 ? line.Substring(0, semi) : line.TrimEnd('\r', '\n');
        }

        // A key line as: what stands before '=', the '=', the value, and the comment with the
        // line ending.
        private static string[] Split(string line)
        {
            int eq = line.IndexOf('=');
            int end = line.IndexOf(';', eq);
            if (end < 0) end = line.Length - (line.Length - line.TrimEnd('\r', '\n').Length);
            return new[] { line.Substring(0, eq), "=", line.Substring(eq + 1, end - eq - 1), line.Substring(end) };
        }

        private string Ending()
        {
            foreach (var line in lines) if (line.EndsWith("\r\n")) return "\r\n";
            return lines.Count > 0 && lines[0].EndsWith("\n") ? "\n" : "\r\n";
        }

        // A last line with no line ending gets one before a line is added after it.
        private void EndLine(int at)
        {
            if (!lines[at].EndsWith("\n")) lines[at] += Ending();
        }
    }
}
