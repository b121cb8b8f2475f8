// Starts one stand-in service by name on 127.0.0.1: mono services.exe <service> <port> [folder]
using System;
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
                case "master": service = new Master(port); break;
                // The flags come from the folder.
                case "geo": service = new GeoService(port, folder); break;
                case "bans": service = new BanList(port); break;
                // SSDP on the port, the description and control on the next one.
                case "router": service = new Router(port, port + 1); break;
                default: Console.Error.WriteLine("unknown service " + args[0]); return 2;
            }
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + port);
            using (service) Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
