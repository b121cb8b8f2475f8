// Starts one stand-in service by name on 127.0.0.1: mono services.exe <service> <port> [folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: services.exe files|clans|router|reports|relay|master|geo|bans <port> [folder]");
                return 2;
            }
            int port = int.Parse(args[1]);
            string folder = args.Length > 2 ? args[2] : ".";
            IDisposable service;
            switch (args[0])
            {
                case "files": service = new FileServer(port, folder); break;
                case "clans": service = new ClanBoard(port); break;
                case "reports": service = new ReportReceiver(port); break;
                case "relay": service = new Relay(port); break;
                // servers.txt in the folder: the listed servers, ip:port a line.
                case "master":
                    var master = new Master(port);
                    foreach (var line in Lines(folder, "servers.txt"))
                        master.Servers.Add(new IPEndPoint(IPAddress.Parse(line.Split(':')[0]), int.Parse(line.Split(':')[1])));
                    service = master;
                    break;
                // The flags come from the folder, and geo.txt there holds "<first> <last> <CODE>"
                // a line for each address range and "public <address>" for the address it answers.
                case "geo":
                    var geo = new GeoService(port, folder);
                    foreach (var line in Lines(folder, "geo.txt"))
                    {
                        string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields[0] == "public") geo.PublicAddress = fields[1];
                        else geo.Countries.Add(fields);
                    }
                    service = geo;
                    break;
                // staff.txt in the folder: the staff tokens, one a line.
                case "bans":
                    var bans = new BanList(port);
                    bans.StaffTokens.UnionWith(Lines(folder, "staff.txt"));
                    service = bans;
                    break;
                // SSDP on the port, the description and control on the next one.
                case "router": service = new Router(port, port + 1); break;
                default: Console.Error.WriteLine("unknown service " + args[0]); return 2;
            }
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + port);
            using (service) Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // The file's lines that hold something; none when there is no such file.
        private static IEnumerable<string> Lines(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0) : new string[0];
        }
    }
}
