/*
 * Builds a report zip from files in a game folder, checks that secrets are blanked, and posts the
 * zip to a local receiver. A second test covers the launcher's own error log.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class ReportsTests
    {
        [Fact]
        public void BuildsARedactedZipAndSendsIt()
        {
            string game = Made.Game("IGI2Patch.ini", "[Server]\r\nAdminPassword = hunter2\r\nPort=26001\r\n", "igi2.RPT", "Exception code: C0000005");
            var files = Reports.Candidates(game);
            Assert.Contains(files, f => f.Name == "igi2.RPT");
            string zip = Reports.Build(game, files, "It crashed.\r\npassword=swordfish", "ann@example.org", null);
            using (var archive = ZipFile.OpenRead(zip))
            {
                string ini = new StreamReader(archive.GetEntry("IGI2Patch.ini").Open()).ReadToEnd();
                // Only the password key's value is replaced, and other keys in the same section
                // stay as they were.
                Assert.Contains("AdminPassword = <removed>", ini);
                Assert.Contains("Port=26001", ini);
                string report = new StreamReader(archive.GetEntry("report.txt").Open()).ReadToEnd();
                // Password lines in the user's own text are also scrubbed from report.txt.
                Assert.DoesNotContain("swordfish", report);
            }

            using (var receiver = new ReportReceiver(HttpService.FreePort()))
            {
                var settings = new Settings { ReportUrl = receiver.Url };
                // The receiver's answer comes back as the returned string, and the receiver stored
                // the zip byte for byte.
                Assert.Equal("1", Reports.Send(zip, settings.ReportUrl));
                Assert.Equal(File.ReadAllBytes(zip), receiver.Reports.Single());

                receiver.MaxBytes = 10;
                // With MaxBytes below the zip's size the upload fails with WebException, and the
                // zip is kept for another try.
                Assert.Throws<WebException>(() => Reports.Send(zip, settings.ReportUrl));
                Assert.True(File.Exists(zip));
            }
        }

        [Fact]
        public void LauncherErrorsAreAppendedToTheLog()
        {
            if (File.Exists(Reports.LauncherErrorLog)) File.Delete(Reports.LauncherErrorLog);
            Reports.LogLauncherError(new InvalidOperationException("first failure"));
            Reports.LogLauncherError(new InvalidOperationException("second failure"));
            string log = File.ReadAllText(Reports.LauncherErrorLog);
            int first = log.IndexOf("first failure");
            // Logging appends, so earlier entries survive and the first message comes before the
            // second.
            Assert.True(first >= 0 && first < log.LastIndexOf("second failure"));
        }
    }
}
