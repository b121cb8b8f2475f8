/*
 * Checks how mods in the game's mods folder and plugin dlls in plugins are listed, switched and
 * imported. Enabling copies a mod's files over the game, and disabling puts the earlier files
 * back. A file clash with an already enabled mod is refused. Zips are unpacked under mods, dlls
 * arrive switched off, and any archive entry pointing outside the target stops the whole import.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace JalsaNex.Tests
{
    public class ModsTests
    {
        [Fact]
        public void ListsModsAndPlugins()
        {
            string game = Made.Game(
                @"mods\Guns\mod.ini", "[Mod]\r\nName=Better guns\r\nAuthor=Ann\r\nVersion=2\r\n",
                @"mods\Guns\readme.txt", "Louder guns.",
                @"mods\Guns\weapons\gun.qvm", "new gun",
                @"plugins\on.dll", "on",
                @"plugins\_disabled\off.dll", "off");
            // Name and author come from mod.ini and the description from readme.txt. Neither file
            // counts among Files, which holds paths relative to the mod folder. A new mod starts
            // disabled.
            var mod = Mods.LoadMods(game).Single();
            Assert.Equal("Better guns", mod.Name);
            Assert.Equal("Ann", mod.Author);
            Assert.Equal("Louder guns.", mod.Description);
            Assert.Equal(new[] { Path.Combine("weapons", "gun.qvm") }, mod.Files);
            Assert.False(mod.Enabled);
            var plugins = Mods.LoadPlugins(game);
            // A dll inside plugins\_disabled is listed as switched off, and here the enabled one
            // comes first.
            Assert.Equal(new[] { "on.dll", "off.dll" }, plugins.Select(p => p.FileName));
            Assert.Equal(new[] { true, false }, plugins.Select(p => p.Enabled));
        }

        [Fact]
        public void SwitchingAModOnAndOffRestoresTheGame()
        {
            string game = Made.Game(
                @"weapons\gun.qvm", "stock gun",
                @"mods\Guns\weapons\gun.qvm", "new gun",
                @"mods\Guns\sounds\bang.wav", "bang",
                @"mods\Rival\weapons\gun.qvm", "other gun");
            var mods = Mods.LoadMods(game);
            Mods.Enable(game, mods.First(m => m.Id == "Guns"));
            Assert.Equal("new gun", File.ReadAllText(Path.Combine(game, "weapons/gun.qvm")));
            Assert.Equal("bang", File.ReadAllText(Path.Combine(game, "sounds/bang.wav")));
            Assert.True(Mods.LoadMods(game).First(m => m.Id == "Guns").Enabled);
            // Both mods carry weapons/gun.qvm, so enabling the second fails with a message naming
            // the mod that already owns the file.
            var clash = Assert.Throws<ModException>(() => Mods.Enable(game, mods.First(m => m.Id == "Rival")));
            Assert.Contains("Guns", clash.Message);

            // Disabling restores the stock gun, removes the sounds folder that only the mod
            // brought, and leaves the mod's own copy untouched.
            Mods.Disable(game, mods.First(m => m.Id == "Guns"));
            Assert.Equal("stock gun", File.ReadAllText(Path.Combine(game, "weapons/gun.qvm")));
            Assert.False(Directory.Exists(Path.Combine(game, "sounds")));
            Assert.Equal("new gun", File.ReadAllText(Path.Combine(game, "mods/Guns/weapons/gun.qvm")));
        }

        [Fact]
        public void PluginAndFreeCameraSwitches()
        {
            string game = Made.Game(@"plugins\extra.dll", "x", @"plugins\igi2_unified.ini", "[FreeCam]\r\nEnabled=0\r\n");
            var plugin = Mods.LoadPlugins(game).Single();
            // The ini beside the dll is not listed as a plugin, so Single holds. Switching the
            // plugin off and on must bring the dll back to its first place.
            Mods.SetPluginEnabled(game, plugin, false);
            Assert.False(Mods.LoadPlugins(game).Single().Enabled);
            Mods.SetPluginEnabled(game, Mods.LoadPlugins(game).Single(), true);
            Assert.True(File.Exists(Path.Combine(game, "plugins/extra.dll")));

            FreeCamOption.Set(game, true);
            Assert.True(FreeCamOption.IsOn(game));
            // Turning the option on flips Enabled in place and adds Teleport=1, keeping the
            // section and the CRLF line ends.
            Assert.Equal("[FreeCam]\r\nEnabled=1\r\nTeleport=1\r\n", File.ReadAllText(Path.Combine(game, "plugins/igi2_unified.ini")));
        }

        [Fact]
        public void ImportsZipsAndDllsAndRefusesEscapes()
        {
            string game = Made.Game();
            string pack = Path.Combine(Made.Folder(), "Pack.zip");
            File.WriteAllBytes(pack, Made.Zip("Pack/weapons/gun.qvm", "gun", "Pack/mod.ini", "Name=Pack"));
            // The archive's top folder Pack becomes the mod id and is stripped from the paths
            // stored under mods/Pack.
            Assert.Equal("Pack", Mods.Import(game, pack));
            Assert.Equal("gun", File.ReadAllText(Path.Combine(game, "mods/Pack/weapons/gun.qvm")));

            string dll = Made.Write(Made.Folder(), "tool.dll", "dll");
            Assert.Equal("tool", Mods.Import(game, dll));
            // An imported dll takes its file name without extension as its id and arrives switched
            // off.
            Assert.False(Mods.LoadPlugins(game).Single().Enabled);

            string evil = Path.Combine(Made.Folder(), "Pack.zip");
            File.WriteAllBytes(evil, Made.Zip("ok.txt", "fine", "../../escape.txt", "bad"));
            string other = Made.Game();
            // One entry climbs two folders up, so the whole import fails. Nothing is left under
            // mods/Pack, not even the harmless ok.txt.
            Assert.Throws<ModException>(() => Mods.Import(other, evil));
            Assert.False(Directory.Exists(Path.Combine(other, "mods/Pack")));
        }
    }
}
