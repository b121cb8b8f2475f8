/*
 * Checks the signed update flow against a local file server. Each test signs a manifest with its
 * own P-256 key. Updater.Check verifies the signature and serial and lists items whose files
 * differ, and Updater.Run also downloads and installs them. LoadTrusted and Integrity read back
 * the kept manifest. A wrong key, an older serial and a file with a wrong hash are each refused.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class UpdaterTests
    {
        // A key pair of the test's own: the private key signs, the public one goes in as a CNG blob.
        private sealed class Signer
        {
            /// <summary>
            /// The BouncyCastle private key that Sign uses. PublicKey holds the matching blob in
            /// base64.
            /// </summary>
            private readonly ECPrivateKeyParameters priv;
            public readonly string PublicKey;

            public Signer()
            {
                var curve = NistNamedCurves.GetByName("P-256");
                var generator = new ECKeyPairGenerator();
                // Domain parameters from the named curve and a fresh SecureRandom give each Signer
                // its own key pair, which lets a second Signer act as a wrong key.
                generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
                var pair = generator.GenerateKeyPair();
                priv = (ECPrivateKeyParameters)pair.Private;
                // Normalize gives the affine X and Y that the blob needs.
                var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
                var blob = new MemoryStream();
                // The blob is a four-byte tag, then the coordinate length 32 as BitConverter
                // writes an int, then X and Y at 32 bytes each, 72 bytes in all.
                blob.Write(Encoding.ASCII.GetBytes("ECS1"), 0, 4);
                blob.Write(BitConverter.GetBytes(32), 0, 4);
                blob.Write(q.AffineXCoord.GetEncoded(), 0, 32);
                blob.Write(q.AffineYCoord.GetEncoded(), 0, 32);
                PublicKey = Convert.ToBase64String(blob.ToArray());
            }

            public byte[] Sign(byte[] data)
            {
                var signer = new ECDsaSigner();
                signer.Init(true, priv);
                // The signature covers the SHA-256 hash of the data, written as r then s in fixed
                // 32-byte halves.
                var rs = signer.GenerateSignature(SHA256.Create().ComputeHash(data));
                var signature = new byte[64];
                // ToByteArrayUnsigned drops leading zeros, so a shorter value is right-aligned. A
                // 31-byte r is copied at offset 1, which leaves byte 0 zero.
                rs[0].ToByteArrayUnsigned().CopyTo(signature, 32 - rs[0].ToByteArrayUnsigned().Length);
                rs[1].ToByteArrayUnsigned().CopyTo(signature, 64 - rs[1].ToByteArrayUnsigned().Length);
                return signature;
            }
        }


        // An update folder with one new plugin dll and an unchanged patch ini, served over HTTP.
        private static string Publish(Signer signer, long serial, byte[] dll, string dllSha = null)
        {
            string folder = Made.Folder();
            File.WriteAllBytes(Path.Combine(folder, "dll.bin"), dll);
            // The dll's hash can be overridden to force a mismatch. The ini item's hash is that of
            // "[]", so a game whose ini already holds "[]" has nothing to fetch for it, and
            // ini.bin is never written.
            string manifest = "{\"Serial\":" + serial + ",\"Items\":[" +
                "{\"Name\":\"Seltavo patch\",\"Path\":\"plugins\\\\igi2_unified.dll\",\"Size\":" + dll.Length + ",\"Sha256\":\"" + (dllSha ?? GraphicsFix.Sha256(dll)) + "\",\"Url\":\"dll.bin\"}," +
                "{\"Name\":\"Patch settings\",\"Path\":\"IGI2Patch.ini\",\"Size\":2,\"Sha256\":\"" + GraphicsFix.Sha256(Encoding.ASCII.GetBytes("[]")) + "\",\"Url\":\"ini.bin\"}]}";
            File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
            // The signature covers the exact UTF-8 bytes of the manifest as served.
            File.WriteAllBytes(Path.Combine(folder, "manifest.sig"), signer.Sign(Encoding.UTF8.GetBytes(manifest)));
            return folder;
        }

        [Fact]
        public void CheckThenRunInstallsTheSignedFiles()
        {
            var signer = new Signer();
            byte[] dll = Encoding.ASCII.GetBytes("new seltavo dll");
            string game = Made.Game("IGI2Patch.ini", "[]", @"plugins\igi2_unified.dll", "old");
            using (var server = new FileServer(HttpService.FreePort(), Publish(signer, 41, dll)))
            {
                // The game is at serial 40 and the list at 41, and only the changed dll is listed.
                var update = Updater.Check(server.Url, 40, game, Updater.LauncherExe, signer.PublicKey);
                Assert.Equal(new[] { "Seltavo patch" }, update.Items);
                // The old dll does not match the manifest, and the warning names it.
                var before = Integrity.Check(game, update.Manifest);
                Assert.True(before.DllModified);
                Assert.Contains("igi2_unified.dll", before.Warning());

                // While the game runs, the file waits and the serial stays the seen one.
                using (new System.Threading.Mutex(false, "InnerloopGameMUTEX"))
                {
                    // While the named mutex is held, Run holds the file back and reports the
                    // waiting message. It keeps serial 40, so the update is tried again later.
                    var waiting = Updater.Run(server.Url, 40, game, Updater.LauncherExe, signer.PublicKey);
                    Assert.Equal(40, waiting.Serial);
                    Assert.Equal("Close IGI 2 to install Seltavo patch.", waiting.Waiting);
                    Assert.Equal("old", File.ReadAllText(Path.Combine(game, "plugins/igi2_unified.dll")));
                }

                // Without the mutex the same call installs the dll and moves the serial on to 41.
                var result = Updater.Run(server.Url, 40, game, Updater.LauncherExe, signer.PublicKey);
                Assert.Equal(41, result.Serial);
                Assert.Equal(new[] { "Seltavo patch" }, result.Done);
                Assert.Equal(dll, File.ReadAllBytes(Path.Combine(game, "plugins/igi2_unified.dll")));

                // LoadTrusted returns the kept manifest only when its signature checks out with
                // the given key.
                var kept = Updater.LoadTrusted(41, signer.PublicKey);
                Assert.Equal(41, kept.Serial);
                Assert.Null(Updater.LoadTrusted(41, new Signer().PublicKey));
                var integrity = Integrity.Check(game, kept);
                Assert.False(integrity.DllModified);
                Assert.Null(integrity.Warning());
                // At serial 41 the game already matches, so nothing is left to install.
                Assert.Empty(Updater.Check(server.Url, 41, game, Updater.LauncherExe, signer.PublicKey).Items);
            }
        }

        [Fact]
        public void RefusesAnotherKeyAnOlderListAndABadFile()
        {
            var signer = new Signer();
            string game = Made.Game(@"plugins\igi2_unified.dll", "old");
            // The published dll hash belongs to other bytes, so the served file can never pass its
            // check.
            using (var server = new FileServer(HttpService.FreePort(), Publish(signer, 7, new byte[] { 1, 2, 3 }, GraphicsFix.Sha256(new byte[] { 9 }))))
            {
                // A key other than the signer's fails the signature check.
                var stranger = Assert.Throws<CryptographicException>(() => Updater.Check(server.Url, 0, game, Updater.LauncherExe, new Signer().PublicKey));
                Assert.Contains("signed", stranger.Message);
                // A current serial of 8 is above the list's 7, so the list is rejected as older.
                var older = Assert.Throws<InvalidDataException>(() => Updater.Check(server.Url, 8, game, Updater.LauncherExe, signer.PublicKey));
                Assert.Contains("older", older.Message);
                // Run downloads the dll, finds the wrong hash and throws before the installed file
                // changes.
                Assert.Throws<InvalidDataException>(() => Updater.Run(server.Url, 0, game, Updater.LauncherExe, signer.PublicKey));
                Assert.Equal("old", File.ReadAllText(Path.Combine(game, "plugins/igi2_unified.dll")));
            }
        }
    }
}
