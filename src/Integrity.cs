using System;
using System.Collections.Generic;
using System.Threading;

namespace JalsaNex
{
    /// <summary>
    /// Whether the game's patch files are still the ones the last verified update installed.
    /// </summary>
    public sealed class Integrity
    {
        // The launcher's update key, the same as MainWindow passes to Updater.
        public const string LauncherKey = "RUNTMSAAAABx/fdAtbR+7wcgmrHteaOOsRd+4ZUVtt1P8b+AajR3UTcnD27Id1pSFMp9nIxH1lHygWoLEqxVmoZ7UBBOpk4I";
        private const string Dll = @"plugins\igi2_unified.dll";

        public static Integrity Last { get; set; }

        private readonly List<string> modified = new List<string>();

        public bool DllModified
        {
            get { return modified.Exists(path => path.Equals(Dll, StringComparison.OrdinalIgnoreCase)); }
        }

        // Null when every file matches.
        public string Warning()
        {
            if (modified.Count == 0) return null;
            return "Changed since the last verified update: " + string.Join(", ", modified.ToArray()) + ". Check for updates to restore it.";
        }

        public static Integrity Check(string game, Updater.Manifest manifest)
        {
            var integrity = new Integrity();
            if (game == null || manifest == null) return integrity;
            foreach (var item in manifest.Items)
            {
                if (item.Path == Updater.LauncherPath) continue;
                string hash;
                // A file that cannot be read counts as changed.
                try { hash = Updater.HashFile(Updater.Target(item, game, null)); }
                catch (Exception) { hash = null; }
                if (hash != (item.Sha256 ?? "").ToLowerInvariant()) integrity.modified.Add(item.Path);
            }
            return integrity;
        }

        // In the background: the manifest of the installed serial, kept or fetched again, sets
        // Last, and a warning is posted to status.
        public static void StartCheck(string url, long serial, string game, Action<string> status, Action<Action> post)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var manifest = Updater.LoadTrusted(serial, LauncherKey) ?? Updater.Fetch(url, serial, LauncherKey);
                    Last = Check(game, manifest);
                    string warning = Last.Warning();
                    if (warning != null) post(delegate { status(warning); });
                }
                catch (Exception) { }
            });
        }
    }
}
