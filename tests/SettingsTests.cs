/*
 * Saves launcher settings and loads them again, and checks that a damaged settings file gives
 * defaults rather than an exception.
 */
using System;
using System.IO;
using Xunit;

namespace JalsaNex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadAgain()
        {
            // Spaces, a semicolon and a serial beyond int range must all survive the round trip
            // unchanged.
            var settings = new Settings { Name = "Sniper", GameFolder = "/games/IGI 2;backup", Windowed = true, UpdateSerial = 1234567890123, LastMission = 7 };
            settings.Favourites.Add("203.0.113.5:26001");
            settings.SetServerPassword("203.0.113.5:26001", "ab;cd");
            settings.SetServerPassword("203.0.113.6:26001", "other");
            // A forgotten password is removed entirely, so HasServerPassword is false after the
            // reload.
            settings.ForgetServerPassword("203.0.113.6:26001");
            settings.Save();

            var loaded = Settings.Load();
            Assert.Equal("Sniper", loaded.Name);
            Assert.Equal("/games/IGI 2;backup", loaded.GameFolder);
            Assert.True(loaded.Windowed);
            Assert.Equal(1234567890123, loaded.UpdateSerial);
            Assert.Equal(7, loaded.LastMission);
            Assert.Equal(new[] { "203.0.113.5:26001" }, loaded.Favourites);
            Assert.Equal("ab;cd", loaded.GetServerPassword("203.0.113.5:26001"));
            Assert.False(loaded.HasServerPassword("203.0.113.6:26001"));
        }

        [Fact]
        public void CorruptFileGivesDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.FilePath));
            // Null and 0xFF bytes, a stray = and an unclosed bracket come before a valid section.
            File.WriteAllBytes(Settings.FilePath, new byte[] { 0, 0xFF, (byte)'=', 10, 0x5B });
            File.AppendAllText(Settings.FilePath, "\n[Launcher]\nUpdateSerial=abc\nLastMission=99999999999\n");
            var loaded = Settings.Load();
            // A non-number and a number too large for the field both fall back to 0. Unset values
            // keep their defaults, such as AutoUpdate on.
            Assert.Equal(0, loaded.UpdateSerial);
            Assert.Equal(0, loaded.LastMission);
            Assert.True(loaded.AutoUpdate);
            Assert.Equal("", loaded.Name);
            Assert.Empty(loaded.Favourites);
        }
    }
}
