/*
 * Covers the multiplayer side: master list filtering, status queries, hosting a server process and
 * running it through its admin panel, rotation edits, country lookups with a cache, the public
 * address and listing check, and global bans. Stub services from Stubs answer for every network
 * peer. The helpers retry because a newly started process answers only after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    // The server list and hosting: the game stand-in runs as the dedicated server.
    public class ServerTests
    {
        /// <summary>
        /// A public address that the master tests expect to survive filtering.
        /// </summary>
        private static readonly IPEndPoint Listed = new IPEndPoint(IPAddress.Parse("198.51.100.20"), 26001);

        // A game folder set up and started as the Host tab does; the stand-in's players come from players.txt.
        private static Process Host(string game, out ServerSettings settings, out int panelPort, out string panelPassword)
        {
            // The quotes in the name come back stripped when the setup is loaded again.
            settings = new ServerSettings { Name = "Night \"Ops\"", Port = HttpService.FreePort(), MaxPlayers = 12 };
            ServerSetup.Save(game, settings, -1);
            File.WriteAllText(Path.Combine(game, "SeltavoServer/players.txt"), "Bob,0,5,2,40,203.0.113.21,ab12cd34ef56ab78cd90\nAnn,1,3,4,60,203.0.113.22,ffeeddccbbaa99887766\n");
            File.WriteAllText(Path.Combine(game, "plugins/igi2_unified.ini"), "[AdminPanel]\r\nPort=" + HttpService.FreePort() + "\r\n");
            // PreparePanel reads the port written just above and returns a password, which the
            // test later finds in the same ini.
            ServerSetup.PreparePanel(game, out panelPort, out panelPassword);
            var process = ServerProcess.Start(game, ServerSetup.Arguments(game, settings));
            // Remember records the process so Find can locate it later. Forget removes that record
            // and its launcher.pid file.
            ServerProcess.Remember(game, process);
            return process;
        }

        private static ServerInfo Query(IPEndPoint address)
        {
            ServerInfo found = null;
            // Tries up to 50 rounds of 200 ms, about ten seconds, while the new server comes up.
            // The callback fills found, which ends the loop.
            for (int i = 0; i < 50 && found == null; i++) GameSpy.QueryServers(new List<IPEndPoint> { address }, 200, info => found = info);
            return found;
        }

        private static PanelClient LoggedIn(int port, string password)
        {
            var panel = new PanelClient("127.0.0.1", port);
            for (int i = 0; ; i++)
            {
                // Login is retried every 200 ms while it fails. The filter stops catching once i
                // reaches 50, so the 51st failure escapes to the test.
                try { panel.Login(password); return panel; }
                catch (PanelException) when (i < 50) { System.Threading.Thread.Sleep(200); }
            }
        }

        [Fact]
        public void MasterListKeepsOnlyPublicServers()
        {
            using (var master = new Master(HttpService.FreePort()))
            {
                // Five entries: one private, one loopback, a duplicate of Listed and two public
                // ones.
                master.Servers.AddRange(new[] { Listed, new IPEndPoint(IPAddress.Parse("192.168.1.5"), 26001),
                    new IPEndPoint(IPAddress.Loopback, 26003), new IPEndPoint(IPAddress.Parse("203.0.113.10"), 26002), Listed });
                string game = Made.Game("IGI2Patch.ini", "[MultiplayerPatch]\r\nGSMSListRequestHostName=127.0.0.1\r\nGSMSListRequestHostPort=" + master.Port + "\r\n");
                string host;
                int port;
                // MasterServer reads the host and port from the two GSMSListRequest keys in
                // IGI2Patch.ini.
                Game.MasterServer(game, out host, out port);
                // Only the public addresses survive, each once and in the order the master sent
                // them.
                Assert.Equal(new[] { Listed, new IPEndPoint(IPAddress.Parse("203.0.113.10"), 26002) }, GameSpy.RequestServerList(host, port, 5000));
            }
        }

        [Fact]
        public void HostedServerIsListedQueriedAndRunThroughItsPanel()
        {
            string game = Made.StandInGame(@"plugins\igi2_unified.dll", "/api/login");
            ServerSettings settings;
            int panelPort;
            string password;
            using (var process = Host(game, out settings, out panelPort, out password))
            {
                // The password from PreparePanel is the one stored in the plugin ini.
                Assert.Equal(password, IniFile.Load(Path.Combine(game, "plugins/igi2_unified.ini")).Get("AdminPanel", "Password"));
                Assert.Equal("Night Ops", ServerSetup.Load(game).Name);
                // Find returns a new Process object for the same id, hence the using.
                using (var found = ServerProcess.Find(game)) Assert.Equal(process.Id, found.Id);

                // The status answer, as for a typed address or a favourite.
                var info = Query(Game.ParseAddress("127.0.0.1:" + settings.Port));
                Assert.Equal("Night Ops", info.Name);
                Assert.Equal("Map 3", info.Map);
                Assert.Equal(12, info.MaxPlayers);
                Assert.Equal(new[] { "Bob", "Ann" }, info.Players.Select(p => p.Name));
                Assert.Equal(5, info.Players[0].Frags);
                // Rule reads a raw key from the status answer.
                Assert.Equal("ctf", info.Rule("gametype"));

                // The admin panel.
                Assert.Throws<PanelException>(() => new PanelClient("127.0.0.1", panelPort).Login("wrong password"));
                // A fresh client with the wrong password is refused, while the right one gets a
                // session.
                var panel = LoggedIn(panelPort, password);
                var state = panel.State();
                Assert.Equal(new[] { "Bob", "Ann" }, state.Players.Select(p => p.Name));
                // Commands go as key and value pairs. The second player is kicked, the first
                // muted, a chat line sent, map 5 added to the rotation and the next map started,
                // and the following State shows every effect.
                panel.Command("a", "kick", "id", state.Players[1].Id.ToString());
                panel.Command("a", "mute", "id", state.Players[0].Id.ToString(), "v", "1");
                panel.Command("a", "say", "text", "Welcome");
                panel.Command("a", "rot", "v", "5", "on", "1");
                panel.Command("a", "next");
                state = panel.State();
                Assert.Equal(new[] { "Bob" }, state.Players.Select(p => p.Name));
                Assert.True(state.Players[0].Muted);
                Assert.Equal("Welcome", state.Chat.Single().Text);
                Assert.Equal(new[] { 3, 5 }, state.Rotation.Select(m => m.Id));
                Assert.Equal(5, state.Map);
                // Id 99 matches no player, so the panel reports an error.
                Assert.Throws<PanelException>(() => panel.Command("a", "kick", "id", "99"));

                // The same panel managed as a remote server; after logging out the session is gone.
                var remote = LoggedIn(panelPort, password);
                // A second login gets a session of its own. Logging it out leaves the first panel
                // working, as the console command that follows shows.
                Assert.Single(remote.State().Players);
                remote.Logout();
                Assert.False(remote.LoggedIn);
                panel.Command("a", "console", "text", "status");
                int last;
                // Reading from position 0 returns the command just sent as the only line.
                Assert.Equal("status", panel.Console(0, out last).Single().Text);

                // Stopping the server.
                ServerProcess.Stop(process, 500);
                // After the stop and Forget, no record and no pid file remain, and the panel no
                // longer answers.
                ServerProcess.Forget(game);
                Assert.Null(ServerProcess.Find(game));
                Assert.False(File.Exists(Path.Combine(game, "SeltavoServer/launcher.pid")));
                Assert.Throws<PanelException>(() => panel.State());
            }
        }

        [Fact]
        public void RotationChangesKeepTheRestOfTheConfig()
        {
            string game = Made.Game(@"SeltavoServer\networkconfig.cfg", "// mine\r\nlo svname(\"A\");\r\nlo activatemap 3\r\nlo activatemap 7\r\n// end\r\n",
                @"plugins\igi2_unified.ini", "[AdminPanel]\r\nRotation=3,7\r\n");
            var config = ServerConfig.Load(game);
            // Removing map 3 deletes its line. Adding 12 puts a new line after the last
            // activatemap, before the trailing comment. Save rewrites both the cfg and the
            // Rotation key in the plugin ini.
            config.SetMap(3, false);
            config.SetMap(12, true);
            config.Save();
            Assert.Equal("// mine\r\nlo svname(\"A\");\r\nlo activatemap 7\r\nlo activatemap 12\r\n// end\r\n", File.ReadAllText(ServerSetup.ConfigPath(game)));
            Assert.Equal("7,12", IniFile.Load(Path.Combine(game, "plugins/igi2_unified.ini")).Get("AdminPanel", "Rotation"));
        }

        [Fact]
        public void DeadServerIsNotFound()
        {
            string game = Made.StandInGame();
            using (var process = ServerProcess.Start(game, "serverdedicated port" + HttpService.FreePort()))
            {
                ServerProcess.Remember(game, process);
                process.Kill();
                process.WaitForExit();
                // The record is still there but its process has exited, so Find must not return
                // it.
                Assert.Null(ServerProcess.Find(game));
            }
        }

        [Fact]
        public void CountryAndFlagComeFromTheServiceThenTheCache()
        {
            string flags = Made.Folder();
            // A small file that the geo stub serves as the flag for NL.
            File.WriteAllBytes(Path.Combine(flags, "NL.png"), new byte[] { 137, 80, 78, 71 });
            using (var geo = new GeoService(HttpService.FreePort(), flags))
            {
                geo.Countries.Add(new[] { "203.0.113.0", "203.0.113.255", "NL" });
                // Requests to these service prefixes go to the local stub, and its lookup count
                // shows they arrive there.
                Loopback.Send("https://api.country.is/", geo.Url);
                Loopback.Send("https://ipwho.is/", geo.Url);
                Loopback.Send("https://flagsapi.com/", geo.Url);
                // Deleting the cache file makes the first lookup go to the service.
                File.Delete(Path.Combine(Market.DataFolder, "Cache/countries.txt"));
                var address = IPAddress.Parse("203.0.113.77");
                Assert.Equal("NL", Geo.Country(address));
                Assert.Equal("NL", Geo.Country(address));
                // The repeat lookup is answered from the cache, so the service was asked only
                // once.
                Assert.Equal(1, geo.Lookups);
                // An address outside every range gives an empty country code.
                Assert.Equal("", Geo.Country(IPAddress.Parse("198.51.100.1")));
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, Geo.Flag("NL"));
            }
        }

        [Fact]
        public void PublicAddressAndListingOnTheMaster()
        {
            using (var geo = new GeoService(HttpService.FreePort(), Made.Folder()) { PublicAddress = Listed.Address.ToString() })
            using (var master = new Master(HttpService.FreePort()))
            {
                Loopback.Send("https://api.country.is/", geo.Url);
                master.Servers.Add(Listed);
                string game = Made.Game("IGI2Patch.ini", "[MultiplayerPatch]\r\nGSMSListRequestHostName=127.0.0.1\r\nGSMSListRequestHostPort=" + master.Port + "\r\n");
                // The stub's PublicAddress is what ServerListing reports as this machine's public
                // address.
                Assert.Equal(Listed.Address, ServerListing.PublicAddress());
                Assert.True(ServerListing.OnMaster(game, Listed));
                // Listings match on both address and port, so another port on the same address is
                // not listed.
                Assert.False(ServerListing.OnMaster(game, new IPEndPoint(Listed.Address, 26002)));
            }
            // A master that closes without a word: the answer cannot be had.
            var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener accepts one connection and closes it at once, sending nothing.
            silent.BeginAcceptTcpClient(r => silent.EndAcceptTcpClient(r).Close(), null);
            string refused = Made.Game("IGI2Patch.ini", "[MultiplayerPatch]\r\nGSMSListRequestHostName=127.0.0.1\r\nGSMSListRequestHostPort=" + ((IPEndPoint)silent.LocalEndpoint).Port + "\r\n");
            // Null means the master gave no answer, which differs from false for a server that is
            // not listed.
            Assert.Null(ServerListing.OnMaster(refused, Listed));
            silent.Stop();
        }

        [Fact]
        public void GlobalBanNeedsAStaffToken()
        {
            using (var bans = new BanList(HttpService.FreePort()))
            {
                bans.StaffTokens.Add("staff-token-1");
                Loopback.Send(SeltavoBans.DefaultUrl, bans.Url);
                // Add returns null on success, and the stub records the reason against the
                // hardware id.
                Assert.Null(SeltavoBans.Add("staff-token-1", "ab12cd34ef56ab78cd90", "hardware ban (Bob)"));
                Assert.Equal("hardware ban (Bob)", bans.Banned["ab12cd34ef56ab78cd90"]);
                // An unknown token comes back as an error message, and no further ban is recorded.
                Assert.Equal("not a staff token", SeltavoBans.Add("guess", "ffeeddccbbaa99887766", "x"));
                Assert.Single(bans.Banned);
            }
        }
    }
}
