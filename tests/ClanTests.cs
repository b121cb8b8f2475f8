/*
 * Drives clan directories against a ClanBoard on a free local port, so every action travels over
 * HTTP and ends in one of two callbacks. Run turns an action into a blocking call, Refresh waits
 * for the Changed event, and Body builds request dictionaries. Directories made with the same
 * board URL see the same clans, which lets one test play leader and member side by side. The last
 * two tests need no board.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class ClanTests
    {
        // A directory whose UI thread is the calling one: callbacks are run as they arrive.
        private static ClanDirectory Directory(string url, string game = null)
        {
            // The dispatcher action => action() runs each callback inline on the thread that
            // delivers it, so the waits below need no message loop.
            return new ClanDirectory(new Settings { ClanUrl = url, GameFolder = game ?? "" }, action => action());
        }

        // Runs one action and waits for its answer; a refusal comes back as the exception.
        private static Dictionary<string, object> Run(ClanDirectory clans, string action, Dictionary<string, object> body, out ClanException refused)
        {
            Dictionary<string, object> answer = null;
            ClanException error = null;
            // Both callbacks set one event, so whichever arrives first releases the wait; ten
            // seconds without either fails the test instead of hanging it.
            using (var done = new ManualResetEvent(false))
            {
                clans.Run(action, body, a => { answer = a; done.Set(); }, e => { error = e; done.Set(); });
                Assert.True(done.WaitOne(10000));
            }
            refused = error;
            return answer;
        }

        /// <summary>
        /// Asserts there was no refusal, then passes any answer carrying a "clan" entry to Use with
        /// the key Clans.KeyOf reads from it; answers without one, such as a leave, come back
        /// untouched.
        /// </summary>
        private static Dictionary<string, object> Run(ClanDirectory clans, string action, Dictionary<string, object> body)
        {
            ClanException refused;
            var answer = Run(clans, action, body, out refused);
            Assert.Null(refused);
            if (answer.ContainsKey("clan")) clans.Use(answer, Clans.KeyOf(answer));
            return answer;
        }

        private static void Refresh(ClanDirectory clans)
        {
            using (var done = new ManualResetEvent(false))
            {
                Action changed = () => done.Set();
                // The handler is attached before Refresh is called because, with the inline
                // dispatcher, Changed can fire during that call and a later handler would miss it;
                // detaching afterwards keeps a later Changed off the disposed event.
                clans.Changed += changed;
                clans.Refresh();
                Assert.True(done.WaitOne(20000));
                clans.Changed -= changed;
            }
        }

        private static Dictionary<string, object> Body(params object[] pairs)
        {
            var body = new Dictionary<string, object>();
            // Even positions are keys and odd ones their values, so an odd count reads past the
            // end and throws.
            for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
            return body;
        }

        [Fact]
        public void MembersCreateJoinLeadAndLeave()
        {
            string game = Made.Game();
            using (var board = new ClanBoard(HttpService.FreePort()))
            {
                var leader = Directory(board.Url, game);
                Run(leader, "create", Body("tag", "NX", "name", "Next", "discord", "", "player", "Bob"));
                Assert.Equal("NX", leader.Tag);
                Assert.True(leader.Mine.Leader);
                // A fresh directory on the same board, without a game folder, also reports NX, so
                // the membership is not held only by the instance that created it.
                Assert.Equal("NX", Directory(board.Url).Tag);

                var member = Directory(board.Url);
                Run(member, "join", Body("invite", leader.Mine.Invite, "player", "Ann"));
                Assert.Equal(new[] { "Bob", "Ann" }, member.Mine.Clan.Members);
                Refresh(leader);
                Assert.Equal(new[] { "Bob", "Ann" }, leader.Mine.Clan.Members);

                ClanException refused;
                // Ann is still a plain member, so the kick is refused for rank, with NotMember
                // false.
                Run(member, "kick", Body("member", "Bob"), out refused);
                Assert.False(refused.NotMember);
                Assert.Contains("moderator", refused.Message);

                Run(leader, "rank", Body("member", "Ann", "moderator", true));
                Run(leader, "server", Body("address", "203.0.113.9:26001"));
                Run(leader, "server", Body("address", "203.0.113.8:26001"));
                Run(leader, "server", Body("address", "203.0.113.8:26001", "remove", true));
                Run(leader, "edit", Body("discord", "https://discord.gg/abc123"));
                Run(leader, "edit", Body("logo", "iVBORw0KGgo="));
                string invite = leader.Mine.Invite;
                Run(leader, "edit", Body("newInvite", true));
                Assert.NotEqual(invite, leader.Mine.Invite);
                Run(leader, "rename", Body("player", "Bobby"));
                // Handing the lead to Ann leaves Bobby, the old leader, as the only moderator;
                // Ann's directory shows her as leader after a refresh.
                Run(leader, "lead", Body("member", "Ann"));
                Refresh(member);
                Assert.True(member.Mine.Leader);
                var clan = member.Mine.Clan;
                Assert.Equal("Ann", clan.Leader);
                Assert.Equal(new[] { "Bobby" }, clan.Moderators);
                Assert.Equal(new[] { "203.0.113.9:26001" }, clan.Servers);
                Assert.Equal("https://discord.gg/abc123", clan.Discord);
                Assert.Equal("iVBORw0KGgo=", clan.Logo);

                leader.WriteGameFile();
                Assert.Equal(System.Text.Encoding.ASCII.GetBytes("[Clan]\r\nTag=NX\r\nName=Next\r\nPlayer=Bobby\r\nMembers=Bobby,Ann\r\n"), File.ReadAllBytes(Path.Combine(game, ClanDirectory.GameFile)));

                Run(member, "kick", Body("member", "Bobby"));
                // Ann has already kicked Bobby, so his leave is refused as not a member rather
                // than for rank.
                Run(leader, "leave", Body(), out refused);
                Assert.True(refused.NotMember);
                Refresh(leader);
                Assert.Null(leader.Mine);
                Assert.Null(Directory(board.Url).Mine);
                leader.WriteGameFile();
                Assert.False(File.Exists(Path.Combine(game, ClanDirectory.GameFile)));

                Run(member, "leave", Body());
                Refresh(member);
                Assert.Null(member.Mine);
                Assert.Empty(member.List);
            }
        }

        [Fact]
        public void RefreshListsTheBoardAndKeepsItWhenTheBoardIsGone()
        {
            var board = new ClanBoard(HttpService.FreePort());
            var clans = Directory(board.Url);
            var owner = Directory(board.Url);
            Run(owner, "create", Body("tag", "AB1", "name", "Alpha", "discord", "", "player", "Cy"));
            Run(owner, "server", Body("address", "203.0.113.9:26001"));
            Refresh(clans);
            Assert.True(clans.Loaded);
            Assert.Null(clans.Error);
            Assert.Equal("Alpha", clans.List.Single().Name);
            var server = new ServerInfo { JoinAddress = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("203.0.113.7"), 26001) };
            // ClanOf matches a server's join address against each clan's server list: port 26001
            // on .7 finds nothing, while the same port on .9 finds Alpha.
            Assert.Null(clans.ClanOf(server));
            server.JoinAddress = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("203.0.113.9"), 26001);
            Assert.Equal("Alpha", clans.ClanOf(server).Name);

            board.Dispose();
            // With the board gone, the refresh still raises Changed, sets Error and keeps the list
            // from the last good refresh.
            Refresh(clans);
            Assert.NotNull(clans.Error);
            Assert.Equal("Alpha", clans.List.Single().Name);
            clans.Forget();
        }

        [Fact]
        public void ArrivalsAnnounceAMemberOnce()
        {
            var clan = new ClanInfo { Tag = "NX", Name = "Next", Members = { "Bob", "Ann" } };
            var arrivals = new ClanArrivals();
            var now = DateTime.Now;
            // Ann is already present at the first update, so she is not announced; Eve below is no
            // member and is ignored, and repeating a list announces nobody again.
            Assert.Empty(arrivals.Update(clan, new[] { "[NX] Ann" }, now));
            Assert.Equal(new[] { "[NX] Bob of Next has arrived." }, arrivals.Update(clan, new[] { "[NX] Ann", "[NX] Bob", "Eve" }, now));
            Assert.Empty(arrivals.Update(clan, new[] { "[NX] Ann", "[NX] Bob", "Eve" }, now));
            Assert.Null(Clans.ArrivalText(null, "Bob"));
        }

        [Fact]
        public void NameTagAndLinkRules()
        {
            // A four-character alphanumeric tag passes; one character, five characters or a hyphen
            // fail.
            Assert.True(Clans.ValidTag("AB12"));
            Assert.False(Clans.ValidTag("A"));
            Assert.False(Clans.ValidTag("ABCDE"));
            Assert.False(Clans.ValidTag("A-B"));
            Assert.Equal("", Clans.Discord("  "));
            Assert.Equal("https://discord.gg/abc123", Clans.Discord("discord.gg/abc123"));
            Assert.Null(Clans.Discord("https://evil.example/discord.gg/abc"));
            Assert.Equal("Bob", Clans.BaseName("NX", "[nx] Bob"));
            Assert.Equal("Bob", Clans.BaseName(null, " Bob "));
            Assert.Equal("[NX] Bob", Clans.FullName("NX", "[NX]Bob", "Old"));
            Assert.Equal("[NX] Old", Clans.FullName("NX", "", "Old"));
            Assert.Equal("Bob", Clans.FullName(null, "Bob", null));
            // The tag costs five characters of the limit, since "[NX] " is two brackets, two
            // letters and a space.
            Assert.Equal(Game.MaxNameLength - 5, Clans.MaxBaseName("NX", null));
            Assert.Equal(Game.MaxNameLength, Clans.MaxBaseName(null, null));
        }
    }
}
