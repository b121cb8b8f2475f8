// Stand-in for the UDP relay a server behind a router is hosted through. A hello 'H' from a host
// opens a session with a public UDP port for players and is answered 'A' (or 'E' with the reason
// when the relay is full or the version unknown). A player's datagram to the public port goes to
// the host as 'D'; a 'D' from the host goes back to that player. A probe 'P' asks whether a
// status query to the host's address and the given port is answered, and gets 'R'.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Listens on a loopback control socket, with a background thread that dispatches each datagram
    /// by its first byte. Each accepted hello creates a session with its own loopback public socket
    /// and its own background thread. The session is stored under both the host's endpoint text and
    /// its id, which starts at 1000; both maps are guarded by the byHost lock. A repeated hello
    /// from the same host endpoint gets its existing session back, without the version check.
    /// Multi-byte fields are big-endian, and player addresses in 'D' are four bytes. Dispose closes
    /// every socket so that each blocked receive ends its loop.
    /// </summary>
    public sealed class Relay : IDisposable
    {
        private sealed class Session
        {
            public uint Id;
            public IPEndPoint Host;
            public UdpClient Public;
        }

        private readonly UdpClient control;
        private readonly Dictionary<string, Session> byHost = new Dictionary<string, Session>();
        private readonly Dictionary<uint, Session> byId = new Dictionary<uint, Session>();
        private uint next = 1000;
        private volatile bool stopping;
        public int MaxSessions = 8;

        public Relay(int port)
        {
            control = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Start(Control);
        }

        public IPEndPoint Endpoint { get { return (IPEndPoint)control.Client.LocalEndPoint; } }

        private static void Start(ThreadStart body) { new Thread(body) { IsBackground = true }.Start(); }

        private void Control()
        {
            while (!stopping)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = control.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (data.Length >= 21 && data[0] == 'H') Hello(data, from);
                else if (data.Length >= 11 && data[0] == 'D') ToPlayer(data);
                else if (data.Length >= 11 && data[0] == 'P') Probe(data, from);
            }
        }

        private void Hello(byte[] data, IPEndPoint host)
        {
            var token = new byte[16];
            Buffer.BlockCopy(data, 2, token, 0, 16);
            Session session;
            string refusal = null;
            lock (byHost)
            {
                if (!byHost.TryGetValue(host.ToString(), out session))
                {
                    if (data[1] != 1) refusal = "version " + data[1] + " is not spoken here";
                    else if (byHost.Count >= MaxSessions) refusal = "no free session";
                    else
                    {
                        session = new Session { Id = next++, Host = host, Public = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) };
                        byHost[host.ToString()] = session;
                        byId[session.Id] = session;
                        var opened = session;
                        Start(() => FromPlayers(opened));
                    }
                }
            }
            var answer = new List<byte>();
            if (refusal != null)
            {
                answer.Add((byte)'E');
                answer.AddRange(token);
                answer.AddRange(Encoding.ASCII.GetBytes(refusal));
            }
            else
            {
                answer.Add((byte)'A');
                answer.AddRange(token);
                answer.AddRange(Big(session.Id, 4));
                answer.AddRange(Big((uint)((IPEndPoint)session.Public.Client.LocalEndPoint).Port, 2));
                answer.AddRange(host.Address.GetAddressBytes());
                answer.AddRange(Big((uint)host.Port, 2));
            }
            Send(control, answer.ToArray(), host);
        }

        // Player datagrams to the public port reach the host as 'D', player address and port first.
        private void FromPlayers(Session session)
        {
            while (!stopping)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = session.Public.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                var envelope = new List<byte> { (byte)'D' };
                envelope.AddRange(from.Address.GetAddressBytes());
                envelope.AddRange(Big((uint)from.Port, 2));
                envelope.AddRange(data);
                Send(control, envelope.ToArray(), session.Host);
            }
        }

        private void ToPlayer(byte[] data)
        {
            Session session;
            lock (byHost) byId.TryGetValue(Number(data, 1, 4), out session);
            if (session == null) return;
            var player = new IPEndPoint(new IPAddress(new[] { data[5], data[6], data[7], data[8] }), (int)Number(data, 9, 2));
            var payload = new byte[data.Length - 11];
            Buffer.BlockCopy(data, 11, payload, 0, payload.Length);
            Send(session.Public, payload, player);
        }

        private void Probe(byte[] data, IPEndPoint from)
        {
            Session session;
            lock (byHost) byId.TryGetValue(Number(data, 1, 4), out session);
            if (session == null) return;
            var target = new IPEndPoint(session.Host.Address, (int)Number(data, 9, 2));
            var id = new byte[4];
            Buffer.BlockCopy(data, 5, id, 0, 4);
            Start(delegate
            {
                bool answered = false;
                using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    byte[] query = Encoding.ASCII.GetBytes("\\status\\");
                    try
                    {
                        socket.Send(query, query.Length, target);
                        socket.Client.ReceiveTimeout = 1000;
                        var reply = new IPEndPoint(IPAddress.Any, 0);
                        answered = socket.Receive(ref reply).Length > 0;
                    }
                    catch (SocketException) { }
                }
                var answer = new List<byte> { (byte)'R' };
                answer.AddRange(id);
                answer.Add((byte)(answered ? 1 : 0));
                Send(control, answer.ToArray(), from);
            });
        }

        private static void Send(UdpClient socket, byte[] data, IPEndPoint to)
        {
            try { socket.Send(data, data.Length, to); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private static byte[] Big(uint value, int bytes)
        {
            var result = new byte[bytes];
            for (int i = 0; i < bytes; i++) result[i] = (byte)(value >> (8 * (bytes - 1 - i)));
            return result;
        }

        private static uint Number(byte[] data, int at, int bytes)
        {
            uint value = 0;
            for (int i = 0; i < bytes; i++) value = (value << 8) | data[at + i];
            return value;
        }

        public void Dispose()
        {
            stopping = true;
            control.Close();
            lock (byHost) foreach (var session in byId.Values) session.Public.Close();
        }
    }
}
