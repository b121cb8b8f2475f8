using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace JalsaNex
{
    /// <summary>
    /// Signed updates of the game's patch files and of the launcher itself. Under the update url
    /// sit manifest.json, a JSON list of the files, and manifest.sig, its ECDSA P-256 signature
    /// (r then s, 32 bytes each) over the manifest's bytes with SHA-256. Nothing is trusted before
    /// the signature checks out against the launcher's key.
    /// </summary>
    public static class Updater
    {
        public const string ManifestName = "manifest.json";
        public const string SignatureName = "manifest.sig";
        // An item with this path replaces the launcher's exe instead of a game file.
        public const string LauncherPath = "launcher";

        public sealed class Item
        {
            public string Name { get; set; }
            // A path in the game folder, or LauncherPath.
            public string Path { get; set; }
            public long Size { get; set; }
            public string Sha256 { get; set; }
            // Relative to the update url, or absolute.
            public string Url { get; set; }
        }

        public sealed class Manifest
        {
            public long Serial { get; set; }
            public List<Item> Items { get; set; }
        }

        public sealed class AvailableUpdate
        {
            public Manifest Manifest;
            public List<string> Items = new List<string>();
        }

        public sealed class Result
        {
            public long Serial;
            public List<string> Done = new List<string>();
            public string Waiting;
        }

        public static string LauncherExe
        {
            get { return typeof(Updater).Assembly.Location; }
        }

        private static string KeptFolder
        {
            get { return System.IO.Path.Combine(Reports.DataFolder, "Updates"); }
        }

        public static AvailableUpdate Check(string url, long seenSerial, string game, string launcherExe, string publicKey)
        {
            var manifest = Fetch(url, seenSerial, publicKey);
            var update = new AvailableUpdate { Manifest = manifest };
            foreach (var item in Outdated(manifest, game, launcherExe)) update.Items.Add(item.Name);
            return update;
        }

        public static Result Run(string url, long seenSerial, string game, string launcherExe, string publicKey)
        {
            var manifest = Fetch(url, seenSerial, publicKey);
            var result = new Result { Serial = manifest.Serial };
            var files = new Dictionary<Item, byte[]>();
            // A game file left for later keeps the seen serial, so the next run installs it.
            string held = null;
            // Every file is fetched and checked before any is installed.
            using (var client = new WebClient())
                foreach (var item in Outdated(manifest, game, launcherExe))
                {
                    byte[] data = client.DownloadData(new Uri(new Uri(url), item.Url));
                    if (data.LongLength != item.Size || GraphicsFix.Sha256(data) != item.Sha256.ToLowerInvariant())
                        throw new InvalidDataException(item.Name + " does not match the signed update.");
                    files[item] = data;
                }
            foreach (var pair in files)
            {
                if (pair.Key.Path == LauncherPath)
                {
                    // The running exe can be renamed but not overwritten, so the new one takes its
                    // place and starts with the next launch.
                    string old = launcherExe + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(launcherExe, old);
                    File.WriteAllBytes(launcherExe, pair.Value);
                    result.Done.Add(pair.Key.Name);
                    result.Waiting = "Restart the launcher to use the new version.";
                }
                else if (Game.IsRunning())
                    held = "Close IGI 2 to install " + pair.Key.Name + ".";
                else
                {
                    string target = Target(pair.Key, game, launcherExe);
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    File.WriteAllBytes(target + ".new", pair.Value);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(target + ".new", target);
                    result.Done.Add(pair.Key.Name);
                }
            }
            if (held != null)
            {
                result.Serial = seenSerial;
                result.Waiting = held;
            }
            return result;
        }

        // The manifest kept when that serial was verified, checked again; null when there is none
        // or it does not check out.
        public static Manifest LoadTrusted(long serial, string publicKey)
        {
            try
            {
                string path = System.IO.Path.Combine(KeptFolder, serial + ".json");
                var manifest = Verified(File.ReadAllBytes(path), File.ReadAllBytes(path + ".sig"), publicKey);
                return manifest.Serial == serial ? manifest : null;
            }
            catch (Exception) { return null; }
        }

        // The manifest under url, verified, no older than seenSerial, and kept for LoadTrusted.
        internal static Manifest Fetch(string url, long seenSerial, string publicKey)
        {
            byte[] data, signature;
            using (var client = new WebClient())
            {
                data = client.DownloadData(new Uri(new Uri(url), ManifestName));
                signature = client.DownloadData(new Uri(new Uri(url), SignatureName));
            }
            var manifest = Verified(data, signature, publicKey);
            if (manifest.Serial < seenSerial)
                throw new InvalidDataException("The update list is older than the one installed (" + manifest.Serial + " < " + seenSerial + ").");
            Directory.CreateDirectory(KeptFolder);
            string path = System.IO.Path.Combine(KeptFolder, manifest.Serial + ".json");
            File.WriteAllBytes(path, data);
            File.WriteAllBytes(path + ".sig", signature);
            return manifest;
        }

        private static Manifest Verified(byte[] data, byte[] signature, string publicKey)
        {
            // A CNG public key blob: "ECS1", the key length (32 for P-256), then X and Y.
            byte[] blob = Convert.FromBase64String(publicKey);
            if (blob.Length != 72 || blob[0] != 'E' || blob[1] != 'C' || blob[2] != 'S' || blob[3] != '1')
                throw new CryptographicException("The update key is not a P-256 public key.");
            var curve = NistNamedCurves.GetByName("P-256");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            var point = curve.Curve.CreatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32));
            var signer = new ECDsaSigner();
            signer.Init(false, new ECPublicKeyParameters(point, domain));
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(data);
            if (signature.Length != 64 || !signer.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32)))
                throw new CryptographicException("The update list is not signed with the launcher's key.");
            var manifest = new JavaScriptSerializer().Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(data));
            if (manifest == null || manifest.Items == null) throw new InvalidDataException("The update list is empty.");
            return manifest;
        }

        // The items whose installed file is missing or differs. Game files are left out when there
        // is no game.
        private static List<Item> Outdated(Manifest manifest, string game, string launcherExe)
        {
            var outdated = new List<Item>();
            foreach (var item in manifest.Items)
            {
                string target = Target(item, game, launcherExe);
                if (target != null && (!File.Exists(target) || HashFile(target) != item.Sha256.ToLowerInvariant())) outdated.Add(item);
            }
            return outdated;
        }

        internal static string Target(Item item, string game, string launcherExe)
        {
            if (item.Path == LauncherPath) return launcherExe;
            return game == null ? null : System.IO.Path.Combine(game, item.Path);
        }

        internal static string HashFile(string path) { return GraphicsFix.Sha256(File.ReadAllBytes(path)); }
    }
}
