/*
 * Builds temporary folders, game folders and the binary files the launcher reads, written from
 * scratch so no real game is needed. Folder gives each call a unique directory, Game and
 * StandInGame fill it, and Run starts a program there through the launcher's own Game.Start. Qvm,
 * Mission and MissionTexts assemble files section by section, with Word and Put writing 32-bit
 * integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace JalsaNex.Tests
{
    // Files and folders the tests make for themselves.
    internal static class Made
    {
        public static string Folder()
        {
            // The GUID in "N" form is 32 hex digits without hyphens, so no two calls share a
            // folder; the folders are not removed afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "jalsanex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A folder the launcher takes for a game: igi2.exe and the given files.
        public static string Game(params string[] pathsAndTexts)
        {
            string game = Folder();
            File.WriteAllText(Path.Combine(game, "igi2.exe"), "");
            // The loop writes path and text pairs, ignoring a trailing path without text.
            for (int i = 0; i + 1 < pathsAndTexts.Length; i += 2) Write(game, pathsAndTexts[i], pathsAndTexts[i + 1]);
            return game;
        }

        // A game folder whose igi2.exe is the game stand-in.
        public static string StandInGame(params string[] pathsAndTexts)
        {
            string game = Game(pathsAndTexts);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "igi2.exe"), Path.Combine(game, "igi2.exe"), true);
            return game;
        }

        // Starts a program of the game folder as the launcher does and waits for it to end.
        public static int Run(string game, string program, string arguments)
        {
            using (var process = JalsaNex.Game.Start(game, program, arguments))
            {
                // A program still running after 30 seconds fails the test with a TimeoutException
                // instead of hanging it.
                if (!process.WaitForExit(30000)) throw new TimeoutException(program + " did not end");
                return process.ExitCode;
            }
        }

        public static string[] Launched(string game)
        {
            return File.ReadAllLines(Path.Combine(game, "launched.txt"));
        }

        public static string Write(string folder, string path, string text)
        {
            // Backslashes become forward slashes so the Windows-style paths the tests pass also
            // work where / is the only separator.
            string full = Path.Combine(folder, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        // A zip of text files: each name, then its text.
        public static byte[] Zip(params string[] namesAndTexts)
        {
            var memory = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed, which is
            // when the zip's closing records are written, so ToArray must come after the using.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open())) writer.Write(namesAndTexts[i + 1]);
            return memory.ToArray();
        }

        // A config.qvm holding one call per array: the function, then its name arguments.
        public static byte[] Qvm(params string[][] calls)
        {
            var names = new List<string>();
            // Each distinct name gets the next index on first use and keeps it, stored as one
            // byte, so a file can hold at most 256 names.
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
                // The first 3-byte argument entry starts after the count words of 4 bytes each and
                // the 0x03 byte with its word; for a first call with three arguments, 7 bytes are
                // written, so the words read 24, 27 and 30.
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
                // Table entries are offsets into the string data, each name ending in a zero byte,
                // so "a" and "bc" give 0 and 2.
                Word(table, (int)data.Length);
                var bytes = Encoding.ASCII.GetBytes(name);
                data.Write(bytes, 0, bytes.Length);
                data.WriteByte(0);
            }
            var header = new byte[64];
            Encoding.ASCII.GetBytes("LOOP").CopyTo(header, 0);
            int at = 64;
            // at tracks the next free position: the table starts at 64, the data follows the table
            // and the code follows the data, whose start also goes into 28, 32 and 44.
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

        // A mission.qvm whose mission record holds the id, the name key, the area and the folder.
        public static byte[] Mission(int id, string nameKey, string area, string folder)
        {
            var strings = new[] { nameKey, "", area, folder };
            var data = new MemoryStream();
            var table = new MemoryStream();
            foreach (var text in strings)
            {
                Word(table, (int)data.Length);
                var bytes = Encoding.ASCII.GetBytes(text);
                data.Write(bytes, 0, bytes.Length);
                data.WriteByte(0);
            }
            // One record of 13 arguments: argument 0 the id, 5 the name, 6 the description, 11 the
            // area and 12 the folder; the rest 0.
            var literals = new MemoryStream();
            literals.WriteByte(7);
            Word(literals, 13);
            // Values start after the 7 byte, the count word and 13 offset words, 5 + 52 = 57 bytes
            // in, and take 2 bytes each, so argument 5 sits at 67.
            int values = 5 + 13 * 4;
            for (int i = 0; i < 13; i++) Word(literals, values + 2 * i);
            for (int i = 0; i < 13; i++)
            {
                int text = i == 5 ? 0 : i == 6 ? 1 : i == 11 ? 2 : i == 12 ? 3 : -1;
                // The id is written as one byte, so it must be below 256.
                if (i == 0) { literals.WriteByte(9); literals.WriteByte((byte)id); }
                else if (text >= 0) { literals.WriteByte(15); literals.WriteByte((byte)text); }
                else { literals.WriteByte(21); literals.WriteByte(0); }
            }
            literals.WriteByte(0);
            var header = new byte[64];
            Encoding.ASCII.GetBytes("LOOP").CopyTo(header, 0);
            // Unlike Qvm, this puts the string table's start and length into 28 and 36 and the
            // data start into 32, with the literals at 44 and 48.
            Put(header, 28, 64); Put(header, 36, (int)table.Length);
            Put(header, 32, 64 + (int)table.Length);
            Put(header, 44, 64 + (int)table.Length + (int)data.Length); Put(header, 48, (int)literals.Length);
            var file = new MemoryStream();
            file.Write(header, 0, 64);
            table.WriteTo(file);
            data.WriteTo(file);
            literals.WriteTo(file);
            return file.ToArray();
        }

        // A LANGUAGE\english\missions.res with one NAME and CSTR record pair for each key and text.
        public static byte[] MissionTexts(params string[] keysAndTexts)
        {
            var file = new MemoryStream();
            var head = new byte[20];
            Encoding.ASCII.GetBytes("ILFF").CopyTo(head, 0);
            Encoding.ASCII.GetBytes("IRES").CopyTo(head, 16);
            file.Write(head, 0, 20);
            for (int i = 0; i < keysAndTexts.Length; i++)
            {
                // Even items are keys, stored under missions:text/ with a NAME tag, and odd items
                // their texts under CSTR; each string includes its zero byte.
                var bytes = Encoding.UTF8.GetBytes((i % 2 == 0 ? "missions:text/" : "") + keysAndTexts[i] + "\0");
                file.Write(Encoding.ASCII.GetBytes(i % 2 == 0 ? "NAME" : "CSTR"), 0, 4);
                Word(file, bytes.Length);
                Word(file, 0);
                // The third word is the record's full size: "missions:text/M3_NAME" plus its zero
                // is 22 bytes, and with the 16-byte record head that makes 38.
                Word(file, 16 + bytes.Length);
                file.Write(bytes, 0, bytes.Length);
            }
            return file.ToArray();
        }

        private static void Word(Stream s, int value) { s.Write(BitConverter.GetBytes(value), 0, 4); }
        private static void Put(byte[] d, int at, int value) { BitConverter.GetBytes(value).CopyTo(d, at); }
    }
}
