/*
 * Exercises the mod market against a local file server. Market.Parse fetches a JSON list and
 * filters it entry by entry, Download checks each entry's hash, and Install, a newer Install and
 * Remove change the game folder in turn. Zips already in a downloads folder are matched to list
 * entries by file name. Each test builds its own folders and zips through Made, so the tests share
 * no files. The map test uses Mods instead, and an imported map zip is switched on and off like
 * any other mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class MarketTests
    {
        /// <summary>
        /// Builds one list entry as JSON text. A null sha writes the zip's real SHA-256, an empty
        /// sha leaves the sha256 field out, and any other value is written as given, so a test can
        /// declare a hash that does not match. The size is the zip's byte count, so a 120-byte zip
        /// gives "size":120.
        /// </summary>
        private static string Entry(string id, string version, string url, byte[] zip, string sha = null)
        {
            return "{\"id\":\"" + id + "\",\"name\":\"" + id + " mod\",\"version\":\"" + version + "\",\"download\":{\"url\":\"" + url +
                "\",\"size\":" + zip.Length + (sha == "" ? "" : ",\"sha256\":\"" + (sha ?? GraphicsFix.Sha256(zip)) + "\"") + "}}";
        }

        [Fact]
        public void ListIsFetchedAndCheckedEntryByEntry()
        {
            string folder = Made.Folder();
            byte[] zip = Made.Zip("weapons/gun.qvm", "gun");
            using (var market = new FileServer(HttpService.FreePort(), folder))
            {
                // Five entries cover the rules: a valid one, an id with a space and capitals, one
                // with no hash, a second "guns" at a newer version, and one with no download block
                // but a mod and file reference instead.
                File.WriteAllText(Path.Combine(folder, "mods.json"), "{\"format\":1,\"mods\":[" +
                    Entry("guns", "1.0", market.Url + "guns.zip", zip) + "," +
                    Entry("Bad Id", "1.0", market.Url + "guns.zip", zip) + "," +
                    Entry("nohash", "1.0", market.Url + "guns.zip", zip, "") + "," +
                    Entry("guns", "2.0", market.Url + "guns.zip", zip) + "," +
                    "{\"id\":\"hd-textures\",\"name\":\"HD textures\",\"nexus\":{\"mod\":\"123\",\"file\":\"HD Textures\"}}]}");
                var skipped = new List<string>();
                var mods = Market.Parse(Market.FetchList(market.Url + "mods.json"), skipped);
                // Three entries are rejected, each with a reason string. The duplicate loses to
                // the first "guns", so version 1.0 survives rather than 2.0, and the entry without
                // a download is kept.
                Assert.Equal(new[] { "guns", "hd-textures" }, mods.Select(m => m.Id));
                Assert.Equal("1.0", mods[0].Version);
                Assert.Equal(3, skipped.Count);
                Assert.Contains(skipped, s => s.Contains("sha256"));
                Assert.Contains(skipped, s => s.Contains("twice"));
            }
            // An unknown format number fails the whole list rather than skipping entries.
            Assert.Throws<MarketException>(() => Market.Parse("{\"format\":2,\"mods\":[]}", new List<string>()));
            // The list built into the launcher parses too, for a first visit without network.
            using (var builtIn = new StreamReader(typeof(Market).Assembly.GetManifestResourceStream("JalsaNex.market.mods.json")))
                Assert.Empty(Market.Parse(builtIn.ReadToEnd(), new List<string>()));
        }

        [Fact]
        public void DownloadInstallUpdateAndRemove()
        {
            string folder = Made.Folder();
            string game = Made.Game(@"weapons\gun.qvm", "stock");
            byte[] first = Made.Zip("guns/weapons/gun.qvm", "gun 1"), second = Made.Zip("guns/weapons/gun.qvm", "gun 2");
            File.WriteAllBytes(Path.Combine(folder, "guns-1.zip"), first);
            File.WriteAllBytes(Path.Combine(folder, "guns-2.zip"), second);
            using (var market = new FileServer(HttpService.FreePort(), folder))
            {
                var mods = Market.Parse("{\"mods\":[" + Entry("guns", "1.0", market.Url + "guns-1.zip", first) + "," +
                    Entry("bad", "1.0", market.Url + "guns-1.zip", first, GraphicsFix.Sha256(second)) + "]}", new List<string>());
                string downloads = Made.Folder();
                // The bad entry's hash belongs to the second zip, but its URL serves the first, so
                // the download is refused and no file is left behind under its name.
                Assert.Throws<MarketException>(() => Market.Download(mods[1], downloads, delegate { }));
                Assert.False(File.Exists(Path.Combine(downloads, "bad.zip")));

                // Download returns the saved path that Install consumes. The zip's top folder is
                // dropped, so guns/weapons/gun.qvm lands at weapons/gun.qvm over the stock file.
                Market.Install(game, mods[0], Market.Download(mods[0], downloads, delegate { }));
                Assert.Equal("1.0", Market.InstalledVersion(game, "guns"));
                Assert.Equal("gun 1", File.ReadAllText(Path.Combine(game, "weapons/gun.qvm")));

                var update = Market.Parse("{\"mods\":[" + Entry("guns", "2.0", market.Url + "guns-2.zip", second) + "]}", new List<string>())[0];
                // A newer version installed over an older one replaces both the files and the
                // recorded version, with no Remove in between.
                Market.Install(game, update, Market.Download(update, downloads, delegate { }));
                Assert.Equal("2.0", Market.InstalledVersion(game, "guns"));
                Assert.Equal("gun 2", File.ReadAllText(Path.Combine(game, "weapons/gun.qvm")));

                // Removal brings back the stock file the install had covered and deletes the mod's
                // folder under mods.
                Market.Remove(game, "guns");
                Assert.Equal("stock", File.ReadAllText(Path.Combine(game, "weapons/gun.qvm")));
                Assert.False(Directory.Exists(Path.Combine(game, "mods/guns")));
            }
        }

        [Fact]
        public void DownloadsFolderZipIsFoundAndInstalled()
        {
            string game = Made.Game(@"textures\stock.tex", "stock");
            var settings = new Settings { DownloadsFolder = Made.Folder() };
            var mod = Market.Parse("{\"mods\":[{\"id\":\"hd-textures\",\"name\":\"HD textures\",\"nexus\":{\"mod\":\"123\",\"file\":\"HD Textures\"}}]}", new List<string>())[0];
            // Only the first zip carries the entry's file name and mod number. The numbers after
            // the mod number hold the version.
            File.WriteAllBytes(Path.Combine(settings.DownloadsFolder, "HD Textures-123-1-2-1700000000.zip"), Made.Zip("textures/wall.tex", "hd"));
            File.WriteAllBytes(Path.Combine(settings.DownloadsFolder, "Other-999-1-0-1700000000.zip"), Made.Zip("x.txt", "x"));

            // Single proves the other zip is not matched, and "-1-2-" comes back as version "1.2".
            var found = Market.FindDownloads(mod, settings.DownloadsFolder).Single();
            Assert.Equal("1.2", found.Version);
            Assert.True(Market.Complete(found.Path));
            Market.Install(game, mod, found.Path, found.Version, Path.GetFileName(found.Path), "", null);
            Assert.Equal("hd", File.ReadAllText(Path.Combine(game, "textures/wall.tex")));
            Assert.Equal("1.2", Market.InstalledVersion(game, "hd-textures"));
        }

        [Fact]
        public void MapZipGoesIntoTheGameAndTheRotation()
        {
            string game = Made.Game("networkconfig.cfg", "lo svname(\"Mine\");\r\nlo activatemap 1\r\n", @"MISSIONS\multiplayer\sandstorm\mission.qvm", "map");
            string zip = Path.Combine(Made.Folder(), "Oasis.zip");
            File.WriteAllBytes(zip, Made.Zip("MISSIONS/multiplayer/oasis/mission.qvm", "map"));
            // Import returns the new mod's id. Enabling copies the mission folder into the game's
            // MISSIONS tree, and disabling removes the folder it created.
            string id = Mods.Import(game, zip);
            var map = Mods.LoadMods(game).Single(m => m.Id == id);
            Mods.Enable(game, map);
            Assert.True(File.Exists(Path.Combine(game, "MISSIONS/multiplayer/oasis/mission.qvm")));
            Mods.Disable(game, map);
            Assert.False(Directory.Exists(Path.Combine(game, "MISSIONS/multiplayer/oasis")));
        }
    }
}
