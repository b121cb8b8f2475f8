// Stand-in for the GameSpy master server: on TCP it sends a \secure\ challenge, takes a
// \gamename\...\validate\...\list\cmp request, and answers with the servers it lists (six bytes
// each: the IPv4 address and the port, big-endian), then \final\.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class Master : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Random random = new Random();
        public readonly List<IPEndPoint> Servers = new List<IPEndPoint>();
        public string GameName = "projectigi2r";

        public Master(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    try { Answer(stream); }
                    catch (Exception) { }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            stream.ReadTimeout = 5000;
            var challenge = new StringBuilder();
            for (int i = 0; i < 6; i++) challenge.Append((char)('A' + random.Next(26)));
            Write(stream, Encoding.ASCII.GetBytes("\\basic\\\\secure\\" + challenge));
            var request = new StringBuilder();
            var buffer = new byte[1024];
            // The request ends with its second \final\.
            while (request.ToString().Split(new[] { "\\final\\" }, StringSplitOptions.None).Length < 3)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0) return;
                request.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            string text = request.ToString();
            // Only the presence of \validate\ is checked here, and its value is never compared
            // with the \secure\ challenge; the GameSpy master sends its list only when the
            // validate string matches the one computed from that challenge and the game's key.
            if (text.IndexOf("\\gamename\\" + GameName + "\\", StringComparison.Ordinal) < 0 || text.IndexOf("\\validate\\", StringComparison.Ordinal) < 0
                || text.IndexOf("\\list\\cmp", StringComparison.Ordinal) < 0)
                return;
            var list = new List<byte>();
            lock (Servers)
                foreach (var server in Servers)
                {
                    list.AddRange(server.Address.GetAddressBytes());
                    list.Add((byte)(server.Port >> 8));
                    list.Add((byte)server.Port);
                }
            list.AddRange(Encoding.ASCII.GetBytes("\\final\\"));
            Write(stream, list.ToArray());
        }

        private static void Write(NetworkStream stream, byte[] data) { stream.Write(data, 0, data.Length); }

        public void Dispose() { listener.Stop(); }
    }
}
