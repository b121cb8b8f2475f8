/*
 * Loads a sample IGI2Patch.ini with comments, an inline comment, a repeated key and non-ASCII
 * text, changes and saves it, then compares the exact text. Any line the save should leave alone
 * shows up as a difference.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace JalsaNex.Tests
{
    public class IniFileTests
    {
        /// <summary>
        /// Code page 28591 is Latin-1, which maps é to one byte and back, so the comparison sees
        /// exactly what was saved.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private const string Patch =
            "; IGI2Patch settings\r\n" +
            "[Modules]\r\n" +
            "BorderlessPatch=0 ; 1 turns it on\r\n" +
            "\r\n" +
            "[NewFPSLimiterPatch]\r\n" +
            "; Frames per second at the most.\r\n" +
            "; Default: 75\r\n" +
            "MaxRenderFPS = 0\r\n" +
            "MaxRenderFPS = 0\r\n" +
            "[Other]\r\n" +
            "Caf\u00e9=\u00e9t\u00e9";

        [Fact]
        public void SetAndSaveKeepEveryOtherLine()
        {
            string path = Path.Combine(Made.Folder(), "IGI2Patch.ini");
            File.WriteAllText(path, Patch, Latin1);
            var ini = IniFile.Load(path);
            // Section and key names match regardless of case, and the inline comment stays after
            // the new value; Set on a missing key returns false and adds nothing.
            Assert.True(ini.Set("modules", "borderlesspatch", "1"));
            Assert.False(ini.Set("Modules", "Missing", "1"));
            ini.SetOrAdd("NewFPSLimiterPatch", "MinRenderFPS", "10");
            ini.SetOrAdd("Added", "Key", "x");
            ini.Save();

            // SetOrAdd places a new key after the last line of its section, here after the second
            // MaxRenderFPS; a new section goes at the end once the unterminated last line gets its
            // CRLF.
            string expected = Patch.Replace("BorderlessPatch=0 ;", "BorderlessPatch=1 ;")
                .Replace("MaxRenderFPS = 0\r\n[Other]", "MaxRenderFPS = 0\r\nMinRenderFPS=10\r\n[Other]")
                + "\r\n[Added]\r\nKey=x\r\n";
            Assert.Equal(expected, File.ReadAllText(path, Latin1));
            var again = IniFile.Load(path);
            Assert.Equal("1", again.Get("Modules", "BorderlessPatch"));
            Assert.Equal("\u00e9t\u00e9", again.Get("Other", "Caf\u00e9"));
            Assert.Null(again.Get("Modules", "Nothing"));
        }

        [Fact]
        public void EntriesCarryTheirCommentsAndDefaults()
        {
            string path = Path.Combine(Made.Folder(), "a.ini");
            File.WriteAllText(path, Patch, Latin1);
            var entries = IniFile.Load(path).Entries().ToList();
            Assert.Equal(new[] { "BorderlessPatch", "MaxRenderFPS", "MaxRenderFPS", "Caf\u00e9" }, entries.Select(e => e.Key));
            var fps = entries[1];
            Assert.Equal("NewFPSLimiterPatch", fps.Section);
            Assert.Equal("0", fps.Value);
            // The comment lines right above a key become its description, joined by \n without
            // their "; ", and a "Default:" line gives the default. The repeated key gets none, and
            // neither does BorderlessPatch, whose inline comment and the comment before [Modules]
            // do not count.
            Assert.Equal("Frames per second at the most.\nDefault: 75", fps.Description);
            Assert.Equal("75", fps.Default);
            Assert.Equal("", entries[0].Description);
            Assert.Null(entries[0].Default);
            Assert.Equal("", entries[2].Description);
        }

        [Fact]
        public void MissingFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => IniFile.Load(Path.Combine(Made.Folder(), "none.ini")));
        }
    }
}
