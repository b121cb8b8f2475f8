/*
 * Drives a UDP relay tunnel between a server socket and a player socket, both on loopback.
 * RelayTunnel.Open registers the server with the relay and gets back a session, a public port and
 * the address the relay saw. Traffic sent to the public port reaches the server from a per-player
 * port, and replies travel back until the tunnel is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class RelayTests
    {
        [Fact]
        public void PlayersReachTheServerThroughTheRelay()
        {
            using (var relay = new Relay(HttpService.FreePort()))
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var player = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Five-second timeouts keep a lost packet from hanging the test.
                server.Client.ReceiveTimeout = player.Client.ReceiveTimeout = 5000;
                var tunnel = RelayTunnel.Open(relay.Endpoint, (IPEndPoint)server.Client.LocalEndPoint, 26001, false, "", 5000);
                Assert.True(tunnel.Session > 0);
                Assert.True(tunnel.PublicPort > 0);
                Assert.Equal(IPAddress.Loopback, tunnel.SeenAs.Address);

                byte[] hello = Encoding.ASCII.GetBytes("\\status\\");
                player.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, tunnel.PublicPort));
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("\\status\\", Encoding.ASCII.GetString(server.Receive(ref from)));
                // Each player reaches the server from its own relay port, and PlayerAt maps that
                // port back to the player's real endpoint.
                Assert.Equal((IPEndPoint)player.Client.LocalEndPoint, tunnel.PlayerAt(from.Port));

                byte[] reply = Encoding.ASCII.GetBytes("\\hostname\\Mine\\hostport\\26001");
                server.Send(reply, reply.Length, from);
                // On the way back the hostport in the status reply is rewritten from 26001 to the
                // public port, so players see the address they can reach.
                Assert.Equal("\\hostname\\Mine\\hostport\\" + tunnel.PublicPort, Encoding.ASCII.GetString(player.Receive(ref from)));
                Assert.Equal(1, tunnel.Players);
                // Nothing answers a status query on that port, and the relay says so.
                Assert.Equal(false, tunnel.Probe(((IPEndPoint)server.Client.LocalEndPoint).Port, 5000));
                Assert.Equal("\\status\\", Encoding.ASCII.GetString(server.Receive(ref from)));

                tunnel.Dispose();
                player.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, tunnel.PublicPort));
                server.Client.ReceiveTimeout = 500;
                // After Dispose the relay forwards nothing, so the server's receive times out.
                Assert.Throws<SocketException>(() => server.Receive(ref from));
            }
        }

        [Fact]
        public void RefusalAndSilenceComeOutAsRelayExceptions()
        {
            var server = new IPEndPoint(IPAddress.Loopback, 26001);
            // With MaxSessions at 0 the relay refuses every session.
            using (var relay = new Relay(HttpService.FreePort()) { MaxSessions = 0 })
                Assert.Contains("no free session", Assert.Throws<RelayException>(() => RelayTunnel.Open(relay.Endpoint, server, 26001, false, "", 3000)).Message);
            var silent = new IPEndPoint(IPAddress.Loopback, HttpService.FreePort());
            // A port with no relay behind it gives the timeout message after 500 ms instead.
            Assert.Contains("did not answer", Assert.Throws<RelayException>(() => RelayTunnel.Open(silent, server, 26001, false, "", 500)).Message);
        }
    }
}
