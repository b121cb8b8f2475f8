using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalsaNex.Tests
{
    // Files and folders the tests make for themselves.
    internal static class Made
    {
        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "jalsanex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A folder the launcher takes for a game: igi2.exe and the given files.
        public static string Game(params string[] pathsAndTexts)
        {
            string game = Folder();
            File.WriteAllText(Path.Combine(game, "igi2.exe"), "");
            for (int i = 0; i + 1 < pathsAndTexts.Length; i += 2) Write(game, pathsAndTexts[i], pathsAndTexts[i + 1]);
            return game;
        }

        public static string Write(string folder, string path, string text)
        {
            string full = Path.Combine(folder, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        // A config.qvm holding one call per array: the function, then its name arguments.
        public static byte[] Qvm(params string[][] calls)
        {
            var names = new List<string>();
            Func<string, byte> index = name =>
            {
                if (!names.Contains(name)) names.Add(name);
                return (byte)names.IndexOf(name);
            };
            var code = new MemoryStream();
            foreach (var call in calls)
            {
                int count = call.Length - 1;
                byte function = index(call[0]);
                code.WriteByte(0x13); code.WriteByte(function); code.WriteByte(0x07); Word(code, count);
                int offset = (int)code.Length + 4 * count + 5;
                for (int i = 0; i < count; i++) { Word(code, offset); offset += 3; }
                code.WriteByte(0x03); Word(code, 3 * count);
                for (int i = 1; i <= count; i++) { code.WriteByte(0x13); code.WriteByte(index(call[i])); code.WriteByte(0); }
                code.WriteByte(0x18);
            }
            code.WriteByte(0);
            var table = new MemoryStream();
            var data = new MemoryStream();
            foreach (var name in names)
            {
                Word(table, (int)data.Length);
                var bytes = Encoding.ASCII.GetBytes(name);
                data.Write(bytes, 0, bytes.Length);
                data.WriteByte(0);
            }
            var header = new byte[64];
            Encoding.ASCII.GetBytes("LOOP").CopyTo(header, 0);
            int at = 64;
            Put(header, 12, at); Put(header, 20, (int)table.Length); at += (int)table.Length;
            Put(header, 16, at); at += (int)data.Length;
            Put(header, 28, at); Put(header, 32, at); Put(header, 36, 0);
            Put(header, 44, at); Put(header, 48, (int)code.Length);
            var file = new MemoryStream();
            file.Write(header, 0, 64);
            table.WriteTo(file);
            data.WriteTo(file);
            code.WriteTo(file);
            return file.ToArray();
        }

        private static void Word(Stream s, int value) { s.Write(BitConverter.GetBytes(value), 0, 4); }
        private static void Put(byte[] d, int at, int value) { BitConverter.GetBytes(value).CopyTo(d, at); }
    }
}
