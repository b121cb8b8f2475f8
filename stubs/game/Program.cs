// Stand-in for IGI 2 (igi2.exe), also copied as its level editor: it writes the arguments it got,
// one a line, to launched.txt in its working folder. A crash.txt there makes it crash: it writes
// igi2.RPT from the "code", "address" and "exit" lines of that file and exits with that code.
// With "serverdedicated" it runs as the dedicated server (Server.cs).
using System;
using System.Collections.Generic;
using System.IO;

namespace Stubs.Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            File.WriteAllLines("launched.txt", args);
            if (File.Exists("crash.txt")) return Crash(File.ReadAllLines("crash.txt"));
            if (Array.Exists(args, a => a.Equals("serverdedicated", StringComparison.OrdinalIgnoreCase))) return Server.Run(args);
            return 0;
        }

        private static int Crash(string[] lines)
        {
            var values = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string code, address, exit;
            if (values.TryGetValue("code", out code))
            {
                values.TryGetValue("address", out address);
                File.WriteAllText("igi2.RPT",
                    "Exception code: " + code + "\r\n" +
                    "Fault address:  " + (address ?? "00000000") + " 01:00011234 igi2.exe\r\n" +
                    "\r\nModule list:\r\n00400000h 1048576 igi2.exe\r\n10000000h 65536 plugins\\igi2_unified.dll\r\n");
            }
            return values.TryGetValue("exit", out exit) ? (int)long.Parse(exit) : 0;
        }
    }
}
