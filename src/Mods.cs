using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace JalsaNex
{
    // Things that extend the game: mods and plugins.
    //
    // How a mod is put on the game
    // ----------------------------
    // Every file a mod gives the game is a hard link to the copy in
    // <game>\mods\<name>, so it uses no extra space. A file the game already
    // had is set aside under <game>\mods\_state\<name>\ first. To take a mod
    // off, those links are deleted and the set-aside files are put back. The
    // list of what a mod changed is written to <game>\mods\_state\<name>.txt
    // before anything else, so a launcher killed mid-change can still undo it.
    //
    // Folders called _... are the launcher's own, so they never appear as
    // mods.
    public static class Mods
    {
        /// <summary>
        /// Folders starting with an underscore are skipped by LoadMods and refused by Import, so
        /// this name can never clash with a mod's.
        /// </summary>
        private const string StateFolder = "_state";
        private const string DisabledFolder = "_disabled";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateHardLink(
            string newFile, string existingFile, IntPtr security);

        // ---------------- what a mod is made of ----------------

        public const string KindMap = "Maps";
        public const string KindSingleplayer = "Singleplayer";
        public const string KindMultiplayer = "Multiplayer";
        public const string KindPlugin = "Plugins";
        public const string KindOther = "Game files";

        /// <summary>
        /// Kinds returns its results in this order; a kind missing from this list is never
        /// returned.
        /// </summary>
        public static readonly string[] KindOrder = {
            KindMap, KindSingleplayer, KindMultiplayer, KindPlugin, KindOther };

        // What a mod adds, in the order a person thinks of it. A multiplayer
        // folder with a mission.qvm is a map; other multiplayer files only
        // count as multiplayer when they lie outside the mod's own maps.
        public static List<string> Kinds(ModInfo mod)
        {
            HashSet<string> found = new HashSet<string>();
            foreach (string raw in mod.Files)
            {
                // Paths are compared in lower case with backslashes, so "Missions/Multiplayer/x"
                // and "missions\multiplayer\x" count alike.
                string f = raw.Replace('/', '\\').ToLowerInvariant();
                string name = Path.GetFileName(f);
                // The map test runs before the plain multiplayer test. A plugin is a .dll or .asi
                // directly in the game folder or under plugins: "d3d9.dll" and "plugins\x.asi"
                // count, "bin\x.dll" is game files.
                if (f.StartsWith("missions\\multiplayer\\") && name == "mission.qvm")
                    found.Add(KindMap);
                else if (f.StartsWith("missions\\location"))
                    found.Add(KindSingleplayer);
                else if (f.StartsWith("missions\\multiplayer\\"))
                    found.Add(KindMultiplayer);
                else if ((f.StartsWith("plugins\\") || f.IndexOf('\\') < 0)
                         && (f.EndsWith(".dll") || f.EndsWith(".asi")))
                    found.Add(KindPlugin);
                else
                    found.Add(KindOther);
            }
            // The map's own files were also counted as multiplayer above; that kind is dropped
            // unless something shared is touched.
            if (found.Contains(KindMap) && !ChangesSharedMultiplayer(mod))
                found.Remove(KindMultiplayer);

            List<string> ordered = new List<string>();
            foreach (string kind in KindOrder)
                if (found.Contains(kind)) ordered.Add(kind);
            return ordered;
        }

        // True when the mod changes multiplayer files outside the folders of
        // the maps it ships.
        private static bool ChangesSharedMultiplayer(ModInfo mod)
        {
            HashSet<string> maps = new HashSet<string>(MapFolders(mod));
            foreach (string raw in mod.Files)
            {
                string f = raw.Replace('/', '\\').ToLowerInvariant();
                if (!f.StartsWith("missions\\multiplayer\\")) continue;
                string[] parts = f.Split('\\');
                // Only files at least one folder deep count. "missions\multiplayer\mymap\x.res"
                // has four parts and is checked against mymap; a file right in
                // missions\multiplayer is ignored.
                if (parts.Length > 3
                    && !maps.Contains("missions\\multiplayer\\" + parts[2]))
                    return true;
            }
            return false;
        }

        // The folders a mod builds missions in: missions\<kind>\<name>, bar
        // the shared common folder.
        public static HashSet<string> MissionFolders(ModInfo mod)
        {
            HashSet<string> set = new HashSet<string>();
            foreach (string raw in mod.Files)
            {
                string[] parts = raw.Replace('/', '\\').ToLowerInvariant().Split('\\');
                // Example: "missions\location0\level1\objects.qsc" gives
                // "missions\location0\level1"; "missions\multiplayer\common\x" is left out.
                if (parts.Length > 3 && parts[0] == "missions" && parts[2] != "common")
                    set.Add(parts[0] + "\\" + parts[1] + "\\" + parts[2]);
            }
            return set;
        }

        public static List<string> MapFolders(ModInfo mod)
        {
            List<string> folders = new List<string>();
            foreach (string raw in mod.Files)
            {
                string[] parts = raw.Replace('/', '\\').ToLowerInvariant().Split('\\');
                // Exactly four parts, so only "missions\multiplayer\<map>\mission.qvm" makes a
                // map; a qvm deeper down does not. Duplicates are kept.
                if (parts.Length == 4 && parts[0] == "missions" && parts[1] == "multiplayer"
                    && parts[3] == "mission.qvm")
                    folders.Add(parts[0] + "\\" + parts[1] + "\\" + parts[2]);
            }
            return folders;
        }

        // ---------------- listing ----------------

        public static string ModsRoot(string game) { return Path.Combine(game, "mods"); }

        private static string StateRoot(string game)
        {
            return Path.Combine(ModsRoot(game), StateFolder);
        }

        private static string StateFile(string game, string id)
        {
            return Path.Combine(StateRoot(game), id + ".txt");
        }

        public static List<ModInfo> LoadMods(string game)
        {
            List<ModInfo> mods = new List<ModInfo>();
            string root = ModsRoot(game);
            if (!Directory.Exists(root)) return mods;

            foreach (string folder in Directory.GetDirectories(root))
            {
                string id = Path.GetFileName(folder);
                // Dot folders are skipped as well, so they never show up as mods.
                if (id.StartsWith("_") || id.StartsWith(".")) continue;
                ModInfo mod = new ModInfo();
                mod.Id = id;
                mod.Folder = folder;
                mod.Name = id;
                ReadDescription(mod);
                mod.Files = ModFiles(folder);
                // Whether a mod is on is read only from its state file, so a mod whose undo left
                // files behind still shows as on.
                mod.Enabled = File.Exists(StateFile(game, id));
                mods.Add(mod);
            }
            mods.Sort(delegate(ModInfo a, ModInfo b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return mods;
        }

        // A mod describes itself in mod.ini next to its files.
        private static void ReadDescription(ModInfo mod)
        {
            string ini = Path.Combine(mod.Folder, "mod.ini");
            if (File.Exists(ini))
            {
                foreach (IniEntry e in IniFile.Load(ini).Entries())
                {
                    string value = e.Value.Trim();
                    if (value.Length == 0) continue;
                    switch (e.Key.ToLowerInvariant())
                    {
                        case "name": mod.Name = value; break;
                        case "author": mod.Author = value; break;
                        case "version": mod.Version = value; break;
                        case "description":
                            // The ini holds one line per value, so a literal \n in the text stands
                            // for a line break.
                            mod.Description = value.Replace("\\n", Environment.NewLine);
                            break;
                    }
                }
            }

            string readme = Path.Combine(mod.Folder, "readme.txt");
            // The readme is only a fallback for a missing or blank description, and it is cut to
            // 4000 characters plus "...".
            if (mod.Description.Length == 0 && File.Exists(readme))
            {
                string text = File.ReadAllText(readme, GameSpy.Text);
                mod.Description = text.Length > 4000 ? text.Substring(0, 4000) + "..." : text;
            }
        }

        private static readonly string[] ModDocuments = {
            "mod.ini", "market.ini", "readme.txt", "readme.md", "preview.jpg", "preview.png" };

        private static List<string> ModFiles(string folder)
        {
            List<string> files = new List<string>();
            // Skips the folder name and its separator; a trailing backslash on folder would
            // otherwise cut one character too many.
            int root = folder.TrimEnd('\\').Length + 1;
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string rel = path.Substring(root);
                // Documents are dropped only at the mod's top level; "docs\readme.txt" is still
                // installed into the game.
                if (rel.IndexOf('\\') >= 0
                    || Array.IndexOf(ModDocuments, rel.ToLowerInvariant()) < 0)
                    files.Add(rel);
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        // ---------------- install and remove ----------------

        public static void RefuseWhileRunning(string game)
        {
            // Files the game or server has open cannot be moved or replaced reliably, so nothing
            // is touched while either runs.
            if (Game.IsRunning())
                throw new ModException("Close IGI 2 first.");
            if (ServerProcess.IsRunning(game))
                throw new ModException("Stop your server first (Servers, My server).");
        }

        // Which mods are on, keyed by the path they put in the game folder.
        // Case does not matter, so a path passed differently cased still
        // finds who owns it.
        private static Dictionary<string, string> Owners(string game)
        {
            Dictionary<string, string> owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string root = StateRoot(game);
            if (!Directory.Exists(root)) return owner;
            foreach (string state in Directory.GetFiles(root, "*.txt"))
            {
                string name = Path.GetFileNameWithoutExtension(state);
                // Enable refuses clashes, so each path normally has one owner; if two state files
                // list it, the last one read wins.
                foreach (StateLine line in ReadState(state))
                    if (line.Kind == "file") owner[line.Path] = name;
            }
            return owner;
        }

        private struct StateLine
        {
            public string Kind;      // file, dir
            public string Path;
            public bool Replaced;
        }

        private static List<StateLine> ReadState(string path)
        {
            List<StateLine> lines = new List<StateLine>();
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // One tab-separated row per line: kind, path relative to the game folder, and
                // "replaced" when an original was set aside.
                string[] f = raw.Split('\t');
                if (f.Length < 2) continue;
                StateLine line = new StateLine();
                line.Kind = f[0];
                line.Path = f[1];
                line.Replaced = f.Length > 2 && f[2] == "replaced";
                // A row that could lead out of the game folder is dropped, so Undo never moves or
                // deletes anything outside it.
                if (!SafeRelative(line.Path)) continue;
                lines.Add(line);
            }
            return lines;
        }

        private static void WriteState(string path, List<StateLine> lines)
        {
            List<string> rows = new List<string>();
            foreach (StateLine line in lines)
                rows.Add(line.Kind + "\t" + line.Path + (line.Replaced ? "\treplaced" : ""));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF-8 without a byte-order mark keeps non-ASCII file names intact for ReadState.
            File.WriteAllLines(path, rows.ToArray(), new UTF8Encoding(false));
        }

        // A path that only ever points inside the game folder.
        private static bool SafeRelative(string path)
        {
            // Refuses rooted paths and drive letters such as "C:x" or "\\server\x". Any "." or
            // ".." part is refused outright, not resolved.
            if (path.Length == 0 || Path.IsPathRooted(path) || path.IndexOf(':') >= 0)
                return false;
            foreach (string part in path.Split('\\', '/'))
                if (part == ".." || part == ".") return false;
            return true;
        }

        public static void Enable(string game, ModInfo mod)
        {
            Enable(game, mod, null);
        }

        // progress receives the number of files linked so far and the number
        // there are.
        public static void Enable(string game, ModInfo mod, Action<int, int> progress)
        {
            RefuseWhileRunning(game);
            // The state file alone means on, so a second Enable changes nothing.
            if (File.Exists(StateFile(game, mod.Id))) return;   // already on
            if (mod.Files.Count == 0)
                throw new ModException(mod.Name + " has no files to install.");

            // Two mods that change the same file would overwrite each other.
            // Say which mod holds that file, and do nothing until it is gone.
            SortedDictionary<string, List<string>> clash = new SortedDictionary<string, List<string>>();
            Dictionary<string, string> owner = Owners(game);
            foreach (string file in mod.Files)
            {
                // Such a file would land in the game's mods folder among the mods themselves.
                if (file.StartsWith("mods\\", StringComparison.OrdinalIgnoreCase))
                    throw new ModException(mod.Name + " contains a mods folder of its own. Put its files directly in " + mod.Folder + ".");
                string held;
                // The lookup ignores case, so "Plugins\A.dll" clashes with "plugins\a.dll".
                if (!owner.TryGetValue(file, out held)) continue;
                if (!clash.ContainsKey(held)) clash[held] = new List<string>();
                clash[held].Add(file);
            }
            if (clash.Count > 0)
            {
                StringBuilder msg = new StringBuilder();
                foreach (KeyValuePair<string, List<string>> c in clash)
                {
                    msg.AppendLine("The mod " + c.Key + " already changes "
                        + c.Value.Count + (c.Value.Count == 1 ? " file" : " files")
                        + " of " + mod.Name + ", for example:");
                    msg.AppendLine("    " + c.Value[0]);
                }
                msg.Append("Turn that mod off first.");
                throw new ModException(msg.ToString());
            }

            // Originals go under _state\<id>, at the same relative path they had in the game.
            string save = Path.Combine(StateRoot(game), mod.Id);

            // The whole plan, before anything on disk changes. Only folders
            // that do not exist yet are remembered as created, so turning the
            // mod off never deletes a folder the game already had.
            List<StateLine> lines = new List<StateLine>();
            List<string> folders = new List<string>();
            foreach (string file in mod.Files)
            {
                string target = Path.Combine(game, file);
                // Walks up every parent. For example, "a\b\c.txt" checks "a\b" and then "a", and
                // only the missing folders are recorded.
                for (string up = Path.GetDirectoryName(file); !string.IsNullOrEmpty(up); up = Path.GetDirectoryName(up))
                {
                    if (Directory.Exists(Path.Combine(game, up))) continue;
                    if (!folders.Contains(up)) folders.Add(up);
                }
                StateLine line = new StateLine();
                line.Kind = "file";
                line.Path = file;
                // Decided before any move, so the state file records which targets have an
                // original to restore.
                line.Replaced = File.Exists(target);
                lines.Add(line);
            }
            // A parent is always shorter than its children, so parents come first and Undo,
            // walking backwards, removes children first.
            folders.Sort(delegate(string a, string b) { return a.Length.CompareTo(b.Length); });
            foreach (string folder in folders)
            {
                StateLine line = new StateLine();
                line.Kind = "dir";
                line.Path = folder;
                lines.Add(line);
            }

            List<StateLine> setAside = new List<StateLine>();
            try
            {
                // Written before the first link, so however the launcher is killed
                // in the middle of this, taking the mod off can still put everything
                // back.
                WriteState(StateFile(game, mod.Id), lines);

                foreach (StateLine line in lines)
                {
                    if (!line.Replaced) continue;
                    string from = Path.Combine(game, line.Path);
                    string to = Path.Combine(save, line.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // A leftover from an earlier run would make File.Move fail.
                    if (File.Exists(to)) File.Delete(to);
                    File.Move(from, to);
                    setAside.Add(line);
                }
            }
            catch (Exception e)
            {
                // Anything other than a file-system error propagates without rollback.
                if (!(e is IOException) && !(e is UnauthorizedAccessException)) throw;
                // Puts back only what was actually moved, then drops the state so the mod reads as
                // off.
                foreach (StateLine line in setAside)
                    { try { File.Move(Path.Combine(save, line.Path), Path.Combine(game, line.Path)); }
                      catch (IOException) { } }
                TryDelete(StateFile(game, mod.Id));
                TryDeleteFolder(save);
                throw new ModException("Could not keep the original files: " + e.Message);
            }

            // Links last, inside their own try: a copy can be cut short by a
            // full disk, and a mod that is half there is undone.
            try
            {
                // There is one file row per entry in mod.Files, so done reaches total.
                int total = mod.Files.Count;
                int done = 0;
                foreach (StateLine line in lines)
                {
                    if (line.Kind != "file") continue;
                    string from = Path.Combine(game, line.Path);
                    string to = Path.Combine(mod.Folder, line.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(from));
                    // CreateHardLink fails when the new name exists, so the old name must go
                    // first.
                    if (File.Exists(from)) File.Delete(from);
                    // A second name for the same file costs nothing, and the
                    // game still finds it at the same place. NTFS only; the
                    // copy is the safety net for any other drive.
                    if (!CreateHardLink(from, to, IntPtr.Zero))
                        File.Copy(to, from, true);
                    if (progress != null) progress(++done, total);
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is UnauthorizedAccessException)) throw;
                // Undo works from the state file written above: it restores set-aside originals
                // and deletes what was linked.
                Undo(game, mod.Id);
                throw new ModException("Could not install " + mod.Name + ", nothing was changed: " + e.Message);
            }
        }

        public static void Disable(string game, ModInfo mod)
        {
            RefuseWhileRunning(game);
            if (!File.Exists(StateFile(game, mod.Id))) return;   // already off
            // If anything is left, the state file stays, the mod still reads as on, and Disable
            // can be tried again.
            List<string> left = Undo(game, mod.Id);
            if (left.Count > 0)
                throw new ModException(mod.Name + " is off, but some files could not be put back:"
                    + Environment.NewLine + string.Join(Environment.NewLine, left.ToArray()));
        }

        // Takes a state file back and takes it away. Anything that could not
        // be put back is left in its save folder, the state file stays, and
        // the list is what is still wrong.
        private static List<string> Undo(string game, string id)
        {
            List<string> left = new List<string>();
            string state = StateFile(game, id);
            string save = Path.Combine(StateRoot(game), id);
            List<StateLine> lines = ReadState(state);

            foreach (StateLine line in lines)
            {
                if (line.Kind != "file") continue;
                string target = Path.Combine(game, line.Path);
                try
                {
                    // A missing original is reported and the mod's file stays where it is rather
                    // than leaving none. Without an original, the link or copy is just removed.
                    if (line.Replaced)
                    {
                        string from = Path.Combine(save, line.Path);
                        if (File.Exists(from))
                        {
                            if (File.Exists(target)) File.Delete(target);
                            File.Move(from, target);
                        }
                        else
                            left.Add(line.Path + " (its original is missing)");
                    }
                    else if (File.Exists(target))
                        File.Delete(target);
                }
                catch (IOException e) { left.Add(line.Path + " (" + e.Message + ")"); }
                catch (UnauthorizedAccessException e) { left.Add(line.Path + " (" + e.Message + ")"); }
            }
            // Deepest first, and only where the mod left nothing else behind.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                StateLine line = lines[i];
                string folder = Path.Combine(game, line.Path);
                // Only folders this mod created are removed, and only when empty; a folder still
                // holding anything stays.
                if (line.Kind == "dir" && Directory.Exists(folder)
                    && Directory.GetFileSystemEntries(folder).Length == 0)
                    TryDeleteFolder(folder);
            }

            // The save folder and state file go only once everything is back, so a retry still has
            // what it needs.
            if (left.Count == 0)
            {
                TryDeleteFolder(save);
                TryDelete(state);
            }
            return left;
        }

        // ---------------- adding mods ----------------

        public static string Import(string game, string source)
        {
            if (source.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(source))
            {
                // A plugin DLL is added switched off, under plugins\_disabled.
                string dest = Path.Combine(Path.Combine(game, "plugins"), DisabledFolder);
                string path = Path.Combine(dest, Path.GetFileName(source));
                // Refused when the name is taken either on or off, as enabling would otherwise
                // collide.
                if (File.Exists(path)
                    || File.Exists(Path.Combine(Path.Combine(game, "plugins"), Path.GetFileName(source))))
                    throw new ModException("A plugin named " + Path.GetFileName(source) + " is already there.");
                Directory.CreateDirectory(dest);
                File.Copy(source, path);
                return Path.GetFileNameWithoutExtension(source);
            }

            // TrimEnd lets a folder given as "C:\dl\BigMap\" still give "BigMap"; "BigMap.zip"
            // also gives "BigMap", while a folder keeps a dot in its name ("BigMap.v2").
            string name = Directory.Exists(source) ? Path.GetFileName(source.TrimEnd('\\'))
                : Path.GetFileNameWithoutExtension(source.TrimEnd('\\'));
            string target = Path.Combine(ModsRoot(game), name);
            if (name.StartsWith("_") || name.StartsWith("."))
                throw new ModException("Mod names cannot start with _ or a dot.");
            if (Directory.Exists(target))
                throw new ModException("A mod named " + name + " is already in the mods folder.");

            if (Directory.Exists(source))
            {
                CopyFolder(source, target);
                return name;
            }
            if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
                throw new ModException("Add a .zip, a folder or a plugin .dll.");

            ExtractZip(game, source, target);
            return name;
        }

        public static void ExtractZip(string game, string source, string folder)
        {
            ExtractZip(game, source, folder, null);
        }

        public static void ExtractZip(string game, string source, string folder,
            Action<long, long> progress)
        {
            using (ZipArchive zip = ZipFile.OpenRead(source))
            {
                string drop = CommonTopFolder(game, zip);
                // The trailing backslash stops a sibling such as mods\BigMap2 passing as inside
                // mods\BigMap.
                string root = Path.GetFullPath(folder + "\\");
                // Total uncompressed size, so progress is a fraction and not
                // just a count of entries.
                long total = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                    total += entry.Length;
                long done = 0;
                try
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = entry.FullName.Replace('/', '\\');
                    // CommonTopFolder has checked that every entry starts with drop; the top
                    // folder's own entry becomes empty and is skipped.
                    if (drop != null) path = path.Substring(drop.Length);
                    // Entries ending in a backslash are folders; folders are created as files need
                    // them.
                    if (path.Length == 0 || path.EndsWith("\\")) continue;

                    // A zip can name anything on the disk, ..\..\Windows and all.
                    string target = Path.GetFullPath(Path.Combine(folder, path));
                    // SafeRelative refuses ".." and drive letters, and the full-path test catches
                    // anything that still resolves elsewhere.
                    if (!SafeRelative(path)
                        || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new ModException(Path.GetFileName(source)
                            + " has a file that points outside its folder: " + entry.FullName);

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Does not overwrite, so a zip naming the same file twice fails and the whole
                    // folder is removed.
                    entry.ExtractToFile(target);
                    // Uncompressed size of what is now on disk: entry.Length,
                    // not the stream, is what the folder will hold.
                    done += entry.Length;
                    if (progress != null) progress(done, total);
                }
                }
                catch
                {
                    // A half-written mod cannot be trusted and would sit in
                    // the list until it is deleted.
                    TryDeleteFolder(folder);
                    throw;
                }
            }
            // A zip with no files writes nothing, so the folder never appears.
            if (!Directory.Exists(folder))
                throw new ModException(Path.GetFileName(source) + " is empty.");
        }

        // A zip made by zipping the folder has the folder at its top. That is
        // dropped, so installing never gets a doubled name, but only when the
        // game has no folder of that name: then the top folder is part of
        // the game's own layout and stays.
        private static string CommonTopFolder(string game, ZipArchive zip)
        {
            string top = null;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string p = entry.FullName.Replace('/', '\\');
                int slash = p.IndexOf('\\');
                // A file at the top level, or a path starting with a slash, means there is no
                // single top folder.
                if (slash <= 0) { if (p.Length > 0) return null; continue; }
                string first = p.Substring(0, slash + 1);
                // Example: "BigMap/missions/x" and "BigMap/readme.txt" give "BigMap\", which is
                // dropped. A top of "missions\" stays when the game has a missions folder.
                if (top == null) top = first;
                else if (!top.Equals(first, StringComparison.OrdinalIgnoreCase)) return null;
            }
            if (top == null) return null;
            if (Directory.Exists(Path.Combine(game, top.TrimEnd('\\')))) return null;
            return top;
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }

        // ---------------- plugins editor catalog ----------------

        public static List<PluginInfo> LoadPlugins(string game)
        {
            List<PluginInfo> list = new List<PluginInfo>();
            string dir = Path.Combine(game, "plugins");
            if (!Directory.Exists(dir)) return list;

            foreach (string file in Directory.GetFiles(dir))
            {
                // ".disabled" is nine characters, so "foo.dll.disabled" is listed as "foo.dll".
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    list.Add(Plugin(file, Path.GetFileName(file), true));
                else if (file.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase))
                    list.Add(Plugin(file, Path.GetFileName(file).Substring(0, Path.GetFileName(file).Length - 9), false));
            }
            string off = Path.Combine(dir, DisabledFolder);
            // A "*.dll" pattern can also match longer extensions such as ".dllx", hence the second
            // test.
            if (Directory.Exists(off))
                foreach (string file in Directory.GetFiles(off, "*.dll"))
                    if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        list.Add(Plugin(file, Path.GetFileName(file), false));
            list.Sort(delegate(PluginInfo a, PluginInfo b)
            {
                // Plugins that are on come first, then by file name.
                return a.Enabled != b.Enabled
                    ? b.Enabled.CompareTo(a.Enabled)
                    : string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        private static PluginInfo Plugin(string path, string fileName, bool enabled)
        {
            PluginInfo info = new PluginInfo();
            info.Path = path;
            info.FileName = fileName;
            info.Enabled = enabled;
            string lower = fileName.ToLowerInvariant();
            if (lower.StartsWith("igi2_unified"))
            {
                // The patch DLL's version is read from its contents, not its version resource.
                info.Version = SeltavoVersion(path);
                info.Note = "Seltavo patch";
            }
            else if (lower.StartsWith("nxpeditor"))
            {
                info.Note = "Old stand-alone editor plugin";
            }
            else
            {
                System.Diagnostics.FileVersionInfo v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                info.Version = (v.FileVersion ?? "").Replace(", ", ".");
                info.Note = v.FileDescription ?? "";
            }
            return info;
        }

        public static string SeltavoVersion(string dll)
        {
            // Only read errors are caught, and they give an empty version.
            try
            {
                // The build writes its version right after "IGI 2 unified "
                // in the DLL: digits and dots, without a trailing dot.
                byte[] own = Bytes.After(dll, Encoding.ASCII.GetBytes("IGI 2 unified "), 40);
                if (own == null) return "";
                int len = 0;
                while (len < own.Length && ((own[len] >= '0' && own[len] <= '9') || own[len] == '.')) len++;
                while (len > 0 && own[len - 1] == '.') len--;
                // Example: "2.1.3." followed by a zero byte gives "2.1.3".
                return len > 0 ? Encoding.ASCII.GetString(own, 0, len) : "";
            }
            catch (IOException) { return ""; }
        }

        private static bool IsSeltavo(string fileName)
        {
            return fileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase);
        }

        // Old builds shipped the editor as its own DLL, which breaks beside
        // the patch DLL.
        private static bool IsOldEditorPlugin(string fileName)
        {
            return fileName.StartsWith("nxpeditor", StringComparison.OrdinalIgnoreCase);
        }

        // One patch DLL can be on at a time, and the old stand-alone editor
        // cannot be on beside it. A plugin installed by a mod is switched
        // with that mod, not here.
        public static void SetPluginEnabled(string game, PluginInfo plugin, bool enabled)
        {
            RefuseWhileRunning(game);
            if (plugin.Enabled == enabled) return;
            string held;
            // Plugins installed by a mod are recorded under this path, so this is how ownership is
            // found.
            if (Owners(game).TryGetValue("plugins\\" + plugin.FileName, out held))
                throw new ModException(plugin.FileName + " was installed by the mod " + held
                    + ". Turn that mod off instead.");

            string dir = Path.Combine(game, "plugins");

            if (enabled)
            {
                // Only plugins that are on are compared; two patch DLLs may sit switched off side
                // by side.
                foreach (PluginInfo other in LoadPlugins(game))
                {
                    if (!other.Enabled) continue;
                    if (IsSeltavo(plugin.FileName) && IsSeltavo(other.FileName))
                        throw new ModException("Only one Seltavo patch DLL can be on. Turn off "
                            + other.FileName + " first.");
                    if ((IsSeltavo(plugin.FileName) && IsOldEditorPlugin(other.FileName))
                        || (IsOldEditorPlugin(plugin.FileName) && IsSeltavo(other.FileName)))
                        throw new ModException(plugin.FileName + " and " + other.FileName
                            + " break each other. The Seltavo patch already has the editor tools.");
                }

                string target = Path.Combine(dir, plugin.FileName);
                if (File.Exists(target))
                    throw new ModException("There is already a plugin named "
                        + plugin.FileName + " that is on.");
                // Moves it back from _disabled or from the .dll.disabled name it was found under.
                File.Move(plugin.Path, target);
            }
            else
            {
                string off = Path.Combine(dir, DisabledFolder);
                string target = Path.Combine(off, plugin.FileName);
                // If _disabled already holds that name, the DLL is renamed in place to
                // foo.dll.disabled, which LoadPlugins also lists as off.
                if (File.Exists(target)) target = plugin.Path + ".disabled";
                if (File.Exists(target))
                    throw new ModException("Could not turn off " + plugin.FileName + ": " + target + " is in the way.");
                Directory.CreateDirectory(off);
                File.Move(plugin.Path, target);
            }
        }

        private static void TryDelete(string path)
        {
            // Failures are swallowed so cleanup never hides the error being reported.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void TryDeleteFolder(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
