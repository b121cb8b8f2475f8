/*
 * Starts programs in a temporary game folder through Game.Start, using an igi2.exe copied from the
 * test folder that writes its arguments, one per line, to launched.txt. Before a launch, the tests
 * prepare the renderer, frame limit, graphics fix and player name the way the launcher does. The
 * fix zip is served over HTTP from this machine. Other tests cover crash reports, the mission
 * list, the level editor, join arguments and igi2 links in the current user's registry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    // Starting the game: the stand-in igi2.exe records what it was started with.
    public class GameTests
    {
        [Fact]
        public void GameFolderNeedsTheGame()
        {
            string game = Made.Game();
            // An empty igi2.exe is enough for a game folder; without it, or with no folder at all,
            // the check fails.
            Assert.True(Game.IsGameFolder(game));
            File.Delete(Path.Combine(game, "igi2.exe"));
            Assert.False(Game.IsGameFolder(game));
            Assert.False(Game.IsGameFolder(null));
        }

        [Fact]
        public void PreparedLaunchStartsTheGame()
        {
            string game = Made.StandInGame(
                "IGI2Patch.ini", "[NewFPSLimiterPatch]\r\nMaxRenderFPS=0\r\n",
                @"plugins\igi2_unified.ini", "[Renderer]\r\nMode=dx11\r\n",
                "networkconfig.cfg", "lo playername(\"Old\");\r\n");
            // A graphics fix release of the test's own, served from this machine.
            byte[] dll = Encoding.ASCII.GetBytes("d3d8 stand-in");
            string folder = Made.Folder();
            using (var zip = ZipFile.Open(Path.Combine(folder, "fix.zip"), ZipArchiveMode.Create))
            {
                using (var s = zip.CreateEntry("MS/x86/D3D8.dll").Open()) s.Write(dll, 0, dll.Length);
                using (var w = new StreamWriter(zip.CreateEntry("dgVoodoo.conf").Open())) w.Write("[General]\r\n  dgVoodooWatermark = true\r\n");
            }
            byte[] zipBytes = File.ReadAllBytes(Path.Combine(folder, "fix.zip"));
            using (var server = new FileServer(HttpService.FreePort(), folder))
            {
                // The cache points at a new empty folder, so the zip has to come from the server
                // rather than from an earlier copy.
                GraphicsFix.CacheRoot = Made.Folder();
                // Size and hashes are computed here from the very bytes served, so Download is
                // expected to return null.
                GraphicsFix.Use = new GraphicsFix.Release
                {
                    Name = "Test fix 1", ZipUrl = server.Url + "fix.zip", ZipSize = zipBytes.Length, ZipSha256 = GraphicsFix.Sha256(zipBytes),
                    DllEntry = "MS/x86/D3D8.dll", DllSha256 = GraphicsFix.Sha256(dll), ConfEntry = "dgVoodoo.conf"
                };
                Assert.Null(GraphicsFix.Download());
            }
            var kind = Renderer.Of("", true);
            Assert.True(Renderer.WriteMode(game, kind));
            Assert.True(FrameLimit.Prepare(game, false));
            string note;
            Assert.True(GraphicsFix.Apply(game, out note));
            Assert.Equal(GraphicsFix.Kind.Ours, GraphicsFix.Current(game));
            // Apply installs the fix and turns the watermark setting in dgVoodoo.conf from true to
            // false.
            Assert.Contains("dgVoodooWatermark = false", File.ReadAllText(Path.Combine(game, "dgVoodoo.conf")));
            Assert.True(Game.SetConfiguredName(game, "Sniper"));

            Assert.Equal(0, Made.Run(game, "igi2.exe", "Window"));
            Assert.Equal(new[] { "Window" }, Made.Launched(game));
            // The name set before the launch, Sniper, has replaced "Old" in networkconfig.cfg, and
            // the renderer mode read after the run is dx8.
            Assert.Equal("Sniper", Game.ConfiguredName(game));
            Assert.Equal("dx8", IniFile.Load(Path.Combine(game, Renderer.Ini)).Get("Renderer", "Mode"));
            GraphicsFix.Remove(game);
            Assert.False(File.Exists(Path.Combine(game, "d3d8.dll")));
        }

        [Fact]
        public void CrashIsNamedFromTheGamesReport()
        {
            string game = Made.StandInGame();
            var started = DateTime.Now;
            Assert.Null(CrashInfo.AfterExit(game, started, 1, Made.Run(game, "igi2.exe", "")));

            File.WriteAllText(Path.Combine(game, "crash.txt"), "code=C0000005\r\naddress=00412345\r\nexit=-1073741819\r\n");
            started = DateTime.Now;
            var crash = CrashInfo.AfterExit(game, started, 1, Made.Run(game, "igi2.exe", ""));
            // The address 00412345 is shown as an offset of 0x12345 into igi2.exe, that is,
            // 0x400000 below the raw value.
            Assert.Equal("C0000005 at igi2.exe+0x12345", crash.Summary);

            // Without a report, a Windows crash code still counts (Linux keeps only 8 bits of a
            // process's exit code, so it is handed in directly).
            File.Delete(Path.Combine(game, "igi2.RPT"));
            // unchecked keeps the bit pattern, so 0xC0000005 becomes -1073741819, the same exit
            // value crash.txt gave above.
            Assert.Equal("Crashed with 0xC0000005", CrashInfo.AfterExit(game, DateTime.Now, 1, unchecked((int)0xC0000005)).Code);
        }

        [Fact]
        public void MissionsAreListedAndPlayed()
        {
            string game = Made.StandInGame();
            Directory.CreateDirectory(Path.Combine(game, "MISSIONS/location1/fort"));
            Directory.CreateDirectory(Path.Combine(game, "MISSIONS/multiplayer/sandstorm"));
            Directory.CreateDirectory(Path.Combine(game, "LANGUAGE/english"));
            File.WriteAllBytes(Path.Combine(game, "MISSIONS/location1/fort/mission.qvm"), Made.Mission(3, "M3_NAME", "location1", "fort"));
            File.WriteAllBytes(Path.Combine(game, "MISSIONS/multiplayer/sandstorm/mission.qvm"), Made.Mission(31, "MP_SAND", "multiplayer", "sandstorm"));
            File.WriteAllBytes(Path.Combine(game, "LANGUAGE/english/missions.res"), Made.MissionTexts("M3_NAME", "Timber Yard", "MP_SAND", "Sandstorm"));

            var missions = Missions.Load(game);
            // Names come from missions.res through each mission's name key, and the area
            // "multiplayer" marks the second mission; the id 3 becomes the Level3 argument.
            Assert.Equal(new[] { "Timber Yard", "Sandstorm" }, missions.ConvertAll(m => m.Name));
            Assert.False(missions[0].Multiplayer);
            Assert.True(missions[1].Multiplayer);
            Made.Run(game, "igi2.exe", "Level" + missions[0].Id + " Window");
            Assert.Equal(new[] { "Level3", "Window" }, Made.Launched(game));
        }

        [Fact]
        public void LevelEditorStartsFromTheToolsFolder()
        {
            string game = Made.StandInGame();
            Directory.CreateDirectory(Path.Combine(game, "tools"));
            File.Copy(Path.Combine(game, "igi2.exe"), Path.Combine(game, "tools/igi2ed.exe"));
            string editor = Game.EditorProgram(game);
            // EditorProgram answers with a path relative to the game folder, written with a
            // backslash, and Start runs it from there.
            Assert.Equal(@"tools\igi2ed.exe", editor);
            Made.Run(game, editor, "level100 Window");
            Assert.Equal(new[] { "level100", "Window" }, File.ReadAllLines(Path.Combine(game, "launched.txt")));
        }

        [Fact]
        public void JoiningPassesServerNameAndRememberedPassword()
        {
            string game = Made.StandInGame();
            var settings = new Settings();
            settings.SetServerPassword("203.0.113.5:26001", "pa\\ss\"word9");
            var server = new IPEndPoint(IPAddress.Parse("203.0.113.5"), 26001);
            string arguments = Game.JoinArguments(server, "[NX] Bob\\1", settings.GetServerPassword("203.0.113.5:26001"), true, true);
            Made.Run(game, "igi2.exe", arguments);
            // The password pa\ss"word9 arrives without its quote and cut to eight characters, as
            // pa\sswor, while the backslash and space in the player name stay inside one argument.
            Assert.Equal(new[] { "Window", "IP203.0.113.5", "Port26001", "Level3", "Player[NX] Bob\\1", "Passwordpa\\sswor", "Nx13Server" }, Made.Launched(game));
            // With an empty password, no Password argument is built.
            Assert.DoesNotContain("Password", Game.JoinArguments(server, "Bob", "", false));
        }

        [Fact]
        public void LinksAreReadAndRegistered()
        {
            // The scheme matches regardless of case, path and query are dropped and an escaped
            // colon is decoded; other schemes and a port above 65535 give null.
            Assert.Equal("203.0.113.5:26001", Links.Address("IGI2://203.0.113.5:26001/?from=web"));
            Assert.Equal("203.0.113.5:26001", Links.Address("igi2://203.0.113.5%3A26001"));
            Assert.Null(Links.Address("http://203.0.113.5:26001"));
            Assert.Null(Links.Address("igi2://203.0.113.5:99999"));

            Links.Register("/opt/JalsaNex/JalsaNex.exe");
            using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\igi2\shell\open\command"))
                Assert.Equal("\"/opt/JalsaNex/JalsaNex.exe\" \"%1\"", command.GetValue(""));
            Links.Unregister();
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\igi2"));
        }
    }
}
