using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // The image a map uses in the game: a numbered loading screen inside
    // MENUSYSTEM\loadingscreen.res (an ILFF/IRES resource file), else the
    // loading.jpg in the map's own folder.
    public static class MapArt
    {
        // The base game's multiplayer maps and the numbers of their loading screens.
        static readonly Dictionary<string, int> Numbers = new Dictionary<string, int>
        {
            { "redstone", 1 }, { "forestraid", 2 }, { "sandstorm", 3 },
            { "timberland", 4 }, { "chinesetemple", 5 },
        };

        /// <summary>
        /// Gate guards every static field below. The file reads and the decode run outside it, so a
        /// slow image does not hold up other threads.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();
        static readonly Dictionary<string, long> CacheSizes = new Dictionary<string, long>();
        static readonly List<string> CacheOrder = new List<string>();
        static readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// Keyed without regard to case, so two spellings of one game folder share a single mission
        /// list.
        /// </summary>
        static readonly Dictionary<string, List<MissionInfo>> Lists =
            new Dictionary<string, List<MissionInfo>>(System.StringComparer.OrdinalIgnoreCase);

        // Full-width loading images take a lot of memory as bitmaps, so the
        // cache keeps only the most recent ones.
        const long CacheLimit = 24L * 1024 * 1024;
        /// <summary>
        /// Always the sum of the values in CacheSizes. Remember and Clear keep the two in step.
        /// </summary>
        static long cacheTotal;
        static string indexedArchive;          // the archive `archive` belongs to
        /// <summary>
        /// Each value is { offset of the entry's bytes, their length }, both in bytes from the
        /// start of the file.
        /// </summary>
        static Dictionary<string, long[]> archive;   // name -> position, size

        // The key a map name is matched with: lower case, letters and digits.
        public static string Key(string mapName)
        {
            // Any non-letter, non-digit is dropped and null counts as empty, e.g. "Forest Raid"
            // and "forest_raid" both give "forestraid", "Sand-Storm 2" gives "sandstorm2".
            StringBuilder key = new StringBuilder();
            foreach (char c in (mapName ?? "").ToLowerInvariant())
                if (char.IsLetterOrDigit(c)) key.Append(c);
            return key.ToString();
        }

        // The map's image, decoded to that width, or null. Looks the map up
        // in the mission list, then among the base game's numbered maps, then
        // among the folders of MISSIONS\multiplayer.
        public static BitmapSource Load(string game, string mapName, int width)
        {
            if (game == null) return null;
            string key = Key(mapName);
            // A name with no letters or digits would give an empty key, so it matches nothing.
            if (key.Length == 0) return null;
            // The mission list is tried before the built-in numbers, so a listed map takes its own
            // id and folder. FolderName is compared as it is, without Key.
            foreach (var mission in MissionsOf(game))
                if (mission.Multiplayer && (Key(mission.Name) == key || mission.FolderName == key))
                    return LoadMission(game, mission.Id, mission.Folder, width);
            // A base game map the list lacks still gets its numbered screen, in the folder the
            // game keeps it in.
            int number;
            if (Numbers.TryGetValue(key, out number))
                return LoadMission(game, number, @"MISSIONS\multiplayer\" + key, width);
            string folder = Path.Combine(game, @"MISSIONS\multiplayer");
            if (Directory.Exists(folder))
                foreach (string dir in Directory.GetDirectories(folder))
                    if (Key(Path.GetFileName(dir)) == key)
                        return LoadMission(game, -1, dir.Substring(game.TrimEnd('\\').Length + 1), width);
            return null;
        }

        // The mission list of a game folder, loaded once.
        static List<MissionInfo> MissionsOf(string game)
        {
            // The load runs under the lock, so two threads asking for one folder read it once. The
            // second one waits and gets the same list.
            lock (Gate)
            {
                List<MissionInfo> missions;
                if (!Lists.TryGetValue(game, out missions))
                {
                    missions = Missions.Load(game);
                    Lists[game] = missions;
                }
                return missions;
            }
        }

        // The image of a given map, or null. number is the loading screen's
        // number, or < 0 for a map whose image is only its own loading.jpg.
        // The decode runs on the calling thread. Only a missing image is
        // remembered as missing, a decode error gets retried.
        public static BitmapSource LoadMission(string game, int number, string folder, int width)
        {
            // Width is part of the key, so each size is decoded and cached on its own, e.g.
            // "C:\IGI2|#3|MISSIONS\multiplayer\sandstorm@224".
            string key = game + "|#" + number.ToString(CultureInfo.InvariantCulture)
                + "|" + folder + "@" + width.ToString(CultureInfo.InvariantCulture);
            lock (Gate)
            {
                BitmapSource hit;
                if (Cache.TryGetValue(key, out hit))
                {
                    CacheOrder.Remove(key);       // refresh its place in the eviction order
                    CacheOrder.Add(key);
                    return hit;
                }
                // A key once found without a picture is answered without touching the disk again,
                // until Clear.
                if (Missing.Contains(key)) return null;
            }

            // Stays null when a read or decode throws one of the exceptions caught below.
            BitmapSource picture = null;
            // Set only when the reads finish and find no image, so a failed read or decode is
            // tried again.
            bool missing = false;
            try
            {
                // The archive entry wins. Two digits are used, so number 3 asks for
                // "LOCAL:menusystem/loading03.jpg".
                byte[] data = number < 0 ? null
                    : FromArchive(Path.Combine(game, @"MENUSYSTEM\loadingscreen.res"),
                                  "LOCAL:menusystem/loading" + number.ToString("00", CultureInfo.InvariantCulture) + ".jpg");
                string file = Path.Combine(Path.Combine(game, folder), "loading.jpg");
                // Also the fallback when the archive is absent or has no such entry.
                if (data == null && File.Exists(file)) data = File.ReadAllBytes(file);
                if (data != null) picture = Decode(data, width);
                missing = data == null;
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
            catch (System.NotSupportedException) { }
            catch (System.ArgumentException) { }

            lock (Gate)
            {
                if (missing) Missing.Add(key);
                else if (picture != null) Remember(key, picture);
            }
            return picture;
        }

        // Remember a picture (called under Gate), evicting the oldest ones
        // once the cache goes beyond its byte limit.
        static void Remember(string key, BitmapSource picture)
        {
            // An estimate of the decoded size, rounding bits up to whole bytes, e.g. 720 × 540 at
            // 32 bpp = 1,555,200 bytes. The 24 MiB limit then holds about 16 of those.
            long bytes = (long)picture.PixelWidth * picture.PixelHeight * ((picture.Format.BitsPerPixel + 7) / 8);
            // A key another thread decoded and cached meanwhile is counted and queued once.
            if (Cache.ContainsKey(key)) return;
            Cache[key] = picture;
            CacheSizes[key] = bytes;
            cacheTotal += bytes;
            CacheOrder.Add(key);
            // Count > 1 keeps the newest picture even when it alone is over the limit, so the
            // caller's result stays cached.
            while (cacheTotal > CacheLimit && CacheOrder.Count > 1)
            {
                string oldest = CacheOrder[0];
                CacheOrder.RemoveAt(0);
                Cache.Remove(oldest);
                long size;
                // The size may be absent, so only a known size is taken off the total.
                if (CacheSizes.TryGetValue(oldest, out size)) cacheTotal -= size;
                CacheSizes.Remove(oldest);
            }
        }

        // Drop everything remembered (a game folder change invalidates it).
        public static void Clear()
        {
            lock (Gate)
            {
                Cache.Clear();
                CacheSizes.Clear();
                CacheOrder.Clear();
                Missing.Clear();
                cacheTotal = 0;
                Lists.Clear();
                // The archive index goes too, so the next read indexes the archive again.
                archive = null; indexedArchive = null;
            }
        }

        // Decode a JPEG at a given width.
        static BitmapSource Decode(byte[] data, int width)
        {
            return Pictures.From(data, width);
        }

        // The raw bytes of one entry of a .res archive, or null. The index is
        // read once per archive, under the lock.
        static byte[] FromArchive(string path, string name)
        {
            // No archive means null, so the caller falls back to loading.jpg.
            if (!File.Exists(path)) return null;
            // ReadWrite sharing lets the archive be read while another process has it open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The index of this archive, taken under the lock, so a Clear or another archive's
                // read on another thread cannot change it under this lookup.
                Dictionary<string, long[]> index;
                lock (Gate)
                {
                    // The index is matched by path string alone. A file rewritten at the same path
                    // keeps the old index until Clear.
                    if (indexedArchive != path)
                    {
                        archive = Index(reader);
                        indexedArchive = path;
                    }
                    index = archive;
                }
                long[] entry;
                // Names are looked up lower-cased, as Index stores them. The 64 MiB cap keeps the
                // length within an int before it is allocated.
                if (index == null || !index.TryGetValue(name.ToLowerInvariant(), out entry) || entry[1] > 64L * 1024 * 1024)
                    return null;
                stream.Position = entry[0];
                return reader.ReadBytes((int)entry[1]);
            }
        }

        // The entries of a .res archive: lower-cased name -> offset, size. An
        // ILFF file with IRES at byte 16 holds chunks from byte 20 on, each
        // with a 16-byte header (tag, length, a skipped value, step to the
        // next chunk). A NAME chunk (the resource's path) is followed by a
        // BODY chunk (its bytes).
        static Dictionary<string, long[]> Index(BinaryReader reader)
        {
            Dictionary<string, long[]> index = new Dictionary<string, long[]>();
            Stream stream = reader.BaseStream;
            // 36 bytes is the 20-byte file header plus one 16-byte chunk header. A file that is
            // not ILFF/IRES gives an empty index, which is cached like any other, so it is not
            // parsed again.
            if (stream.Length < 36 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "ILFF") return index;
            stream.Position = 16;
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "IRES") return index;
            long position = 20;
            string lastName = null;
            // The count bounds the walk even when the steps lead round in a circle.
            for (int i = 0; i < 100000 && position + 16 <= stream.Length; i++)
            {
                stream.Position = position;
                string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                uint length = reader.ReadUInt32();
                reader.ReadUInt32();
                uint step = reader.ReadUInt32();          // bytes to the next chunk
                // A chunk whose data runs past the end stops the walk. The entries found so far
                // are kept.
                if (position + 16 + length > stream.Length) break;
                if (tag == "NAME")
                {
                    // At most 512 bytes of the name are read, and cut at the first zero byte, e.g.
                    // "LOCAL:MenuSystem/loading03.jpg\0…" gives "local:menusystem/loading03.jpg".
                    byte[] name = reader.ReadBytes((int)System.Math.Min(length, 512u));
                    int zero = System.Array.IndexOf(name, (byte)0);
                    lastName = Encoding.ASCII.GetString(name, 0, zero < 0 ? name.Length : zero).ToLowerInvariant();
                }
                else if (tag == "BODY" && lastName != null)
                {
                    // The body's bytes start right after its 16-byte header. The name is used up
                    // here, so a second BODY with no NAME of its own is not indexed.
                    index[lastName] = new long[] { position + 16, length };
                    lastName = null;
                }
                // A zero step would read the same chunk again on every pass.
                if (step == 0) break;                     // no next chunk
                position += step;
            }
            return index;
        }
    }

    // One row of the map list.
    public sealed class MapRow : INotifyPropertyChanged
    {
        public MissionInfo Mission { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }       // "Map 1" / "Mission 1"
        public string Sub { get; set; }
        public string Badge { get; set; }        // "In rotation" / "Modded" / ""
        public Visibility BadgeVisibility { get; set; }

        Brush art;
        // The picture can arrive after the row, when the decode is done.
        public Brush Art { get { return art; } set { art = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Art")); } }
        /// <summary>
        /// Only Art raises it. The other properties are set before the row reaches the list.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    // The Maps tab: the game's missions and multiplayer maps, which mod adds
    // or changes each of them, and which multiplayer maps the server offers.
    internal sealed class MapsView
    {
        public readonly FrameworkElement Root;
        readonly Launcher launcher;
        readonly System.Func<bool> windowed;
        readonly System.Action<string> findServers;
        readonly ListBox grid;
        readonly TextBox searchBox;
        readonly RadioButton multiplayerChip, singleplayerChip;
        readonly CheckBox rotationBox;
        readonly Button mainButton, removeButton;

        // The picture of a row's map, and of a detail view's map. Two sizes,
        // each image decoded once (the row keeps its brush, and the detail
        // view uses another one).
        const int RowPictureWidth = 224, DetailPictureWidth = 720;
        static readonly string DetailSuffix = "@" + DetailPictureWidth.ToString(CultureInfo.InvariantCulture);

        readonly List<MissionInfo> missions = new List<MissionInfo>();
        // Whichever mod provides each map.
        readonly Dictionary<string, string> addedBy = new Dictionary<string, string>();
        readonly Dictionary<string, List<string>> changedBy = new Dictionary<string, List<string>>();
        readonly Dictionary<string, ModInfo> modsByName = new Dictionary<string, ModInfo>();
        readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        /// <summary>
        /// Replaced rather than cleared in Reload, since it may be the server config's own Active
        /// set.
        /// </summary>
        HashSet<int> rotation = new HashSet<int>();
        bool hasRotation;
        bool showing;

        static string Key(MissionInfo mission) { return mission.Folder.ToLowerInvariant(); }

        // The mod that provides the map, or null when the game has it.
        string AddedBy(MissionInfo mission)
        {
            string name;
            return addedBy.TryGetValue(Key(mission), out name) ? name : null;
        }

        // The mods that change the map without adding it.
        List<string> ChangedBy(MissionInfo mission)
        {
            List<string> mods;
            if (!changedBy.TryGetValue(Key(mission), out mods)) return new List<string>();
            string added = AddedBy(mission);
            // A mod that adds the map is not listed again as changing it.
            return mods.FindAll(delegate(string m) { return m != added; });
        }

        // The location of a mission ("Location 1"), or "Multiplayer".
        static string AreaName(MissionInfo mission)
        {
            if (mission.Multiplayer) return "Multiplayer";
            // "location3" gives "Location 3". An area that does not go on with a digit is shown as
            // it is.
            string number = mission.Area.Replace("location", "");
            return number.Length > 0 && char.IsDigit(number[0]) ? "Location " + number : mission.Area;
        }

        public MapsView(Launcher launcher, System.Func<bool> windowed, System.Action<string> findServers)
        {
            this.launcher = launcher; this.windowed = windowed; this.findServers = findServers;
            Root = Xaml.Load<FrameworkElement>("MapsView.xaml");

            grid = Xaml.Find<ListBox>(Root, "MapGrid");
            searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
            multiplayerChip = Xaml.Find<RadioButton>(Root, "MultiplayerChip");
            singleplayerChip = Xaml.Find<RadioButton>(Root, "SingleplayerChip");
            rotationBox = Xaml.Find<CheckBox>(Root, "RotationBox");
            mainButton = Xaml.Find<Button>(Root, "MainButton");
            removeButton = Xaml.Find<Button>(Root, "RemoveMapButton");

            grid.SelectionChanged += delegate { ShowDetails(); };
            grid.MouseDoubleClick += delegate
            {
                MissionInfo mission = Selected();
                // A double click only plays a mission. Multiplayer maps go through the main
                // button.
                if (mission != null && !mission.Multiplayer) Play(mission);
            };
            searchBox.TextChanged += delegate { ShowMaps(); };
            multiplayerChip.Checked += delegate { ShowMaps(); };
            singleplayerChip.Checked += delegate { ShowMaps(); };
            Xaml.Find<Button>(Root, "AddButton").Click += delegate { AddMap(); };
            rotationBox.Click += delegate { SetRotation(); };
            mainButton.Click += delegate
            {
                MissionInfo mission = Selected();
                if (mission == null) return;
                if (mission.Multiplayer) findServers(mission.Name);
                else Play(mission);
            };
            removeButton.Click += delegate { RemoveMap(); };
        }

        public void Activate() { Reload(); }

        // The game folder changed: the maps are the game's own, so re-read it.
        public void GameFolderChanged() { pictures.Clear(); if (showing) Reload(); }

        void Reload()
        {
            showing = true;
            missions.Clear();
            addedBy.Clear(); changedBy.Clear(); modsByName.Clear();
            // A new set, so the server config's own set is left untouched.
            rotation = new HashSet<int>(); hasRotation = false;
            if (launcher.HasGame)
            {
                string game = launcher.GameFolder;
                missions.AddRange(Missions.Load(game));
                foreach (var mod in Mods.LoadMods(game))
                {
                    // Switched-off mods neither add nor change maps, and the Remove button cannot
                    // reach them.
                    if (!mod.Enabled) continue;
                    modsByName[mod.Name] = mod;
                    // When two mods add one folder, the later one in the list wins.
                    foreach (string folder in Mods.MapFolders(mod)) addedBy[folder] = mod.Name;
                    foreach (string folder in Mods.MissionFolders(mod))
                    {
                        List<string> mods;
                        if (!changedBy.TryGetValue(folder, out mods)) changedBy[folder] = mods = new List<string>();
                        mods.Add(mod.Name);
                    }
                }
                ServerConfig config = ServerConfig.Load(game);
                // Without a config there is no rotation. The rotation box stays disabled and the
                // count leaves it out.
                if (config != null) { rotation = config.Active; hasRotation = true; }
            }
            ShowMaps();
        }

        // The maps that match the chips and the search, with whatever the
        // detail view shows; the picture arrives when it is decoded.
        void ShowMaps()
        {
            // The selection is kept across the rebuild by the map's folder.
            MissionInfo keep = Selected();
            bool multiplayer = multiplayerChip.IsChecked == true;
            string search = searchBox.Text.Trim();
            List<MapRow> rows = new List<MapRow>();
            foreach (MissionInfo mission in missions)
            {
                if (mission.Multiplayer != multiplayer) continue;
                // The name is matched in the current culture, the folder name ordinally, both
                // ignoring case.
                if (search.Length > 0 && mission.Name.IndexOf(search, System.StringComparison.CurrentCultureIgnoreCase) < 0
                    && mission.FolderName.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                string added = AddedBy(mission);
                List<string> changed = ChangedBy(mission);
                string badge = multiplayer ? (rotation.Contains(mission.Id) ? "In rotation" : "")
                    : (changed.Count > 0 ? "Modded" : "");
                MapRow row = new MapRow
                {
                    Mission = mission, Name = mission.Name,
                    Number = (multiplayer ? "Map " : "Mission ") + mission.Id.ToString(CultureInfo.InvariantCulture),
                    Sub = multiplayer ? (added != null ? "Added by " + added : changed.Count > 0 ? "Changed by " + changed[0] : "Game map")
                        : AreaName(mission) + (changed.Count > 0 ? "  ·  changed by " + changed[0] : ""),
                    Badge = badge, BadgeVisibility = badge.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                };
                row.Art = Picture(mission, RowPictureWidth, delegate
                {
                    // Updates the rows listed now that share the map's folder, so a listing built
                    // while the picture decoded gets it too. The brush is already stored when
                    // ready runs.
                    foreach (MapRow r in (List<MapRow>)grid.ItemsSource)
                        if (Key(r.Mission) == Key(mission)) r.Art = pictures[Key(mission) + "@" + RowPictureWidth.ToString(CultureInfo.InvariantCulture)];
                });
                rows.Add(row);
            }
            grid.ItemsSource = rows;
            // Setting SelectedItem fires SelectionChanged, which shows the details once more.
            foreach (MapRow row in rows) if (keep != null && Key(row.Mission) == Key(keep)) grid.SelectedItem = row;

            // The counts are over all maps, not only those the chips and search let through.
            int multiplayerCount = missions.FindAll(delegate(MissionInfo m) { return m.Multiplayer; }).Count;
            int missionCount = missions.Count - multiplayerCount;
            ((TextBlock)Root.FindName("CountText")).Text = !launcher.HasGame ? "Pick the game folder first."
                : multiplayerCount.ToString() + (multiplayerCount == 1 ? " multiplayer map" : " multiplayer maps")
                  + "  ·  " + missionCount.ToString() + (missionCount == 1 ? " mission" : " missions")
                  + (hasRotation ? "  ·  " + rotation.Count.ToString() + " in rotation" : "");
            ((TextBlock)Root.FindName("EmptyText")).Text = rows.Count > 0 ? ""
                : (!launcher.HasGame ? "Pick the game folder first." : "No map matches.");
            ShowDetails();
        }

        MissionInfo Selected() { MapRow row = grid.SelectedItem as MapRow; return row == null ? null : row.Mission; }

        // The map's picture: the cached brush, or null while it is decoded
        // (`ready` runs when it is there) or when the map has no image.
        // The decode runs in the pool, since reading and decoding the image
        // can be slow.
        Brush Picture(MissionInfo mission, int width, System.Action ready)
        {
            string key = Key(mission) + "@" + width.ToString(CultureInfo.InvariantCulture);
            Brush have;
            if (pictures.TryGetValue(key, out have)) return have;
            // The null entry marks the decode as pending, so a second request does not queue
            // another. A map with no image keeps it and is not tried again until the pictures are
            // cleared.
            pictures[key] = null;
            // The folder is read on the UI thread, before the work is queued.
            string game = launcher.GameFolder;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                BitmapSource picture = MapArt.LoadMission(game, mission.Id, mission.Folder, width);
                // No image: ready never runs, and the caller keeps its fallback.
                if (picture == null) return;
                // The picture scaled to fill the frame from its lower part.
                // Frozen, so it can travel to the dispatcher thread.
                ImageBrush loaded = new ImageBrush(picture)
                {
                    Stretch = Stretch.UniformToFill,
                    Viewbox = new System.Windows.Rect(0, 0.34, 1, 0.66),
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                };
                // Frozen Freezables may be used from another thread; unfrozen ones may not.
                loaded.Freeze();
                launcher.OnUi(delegate
                {
                    // The detail view's big pictures go when the list moves on,
                    // so flicking through the maps stays in a small memory.
                    if (width == DetailPictureWidth)
                        Xaml.KeepOnly(pictures, delegate(string k) { return k.EndsWith(DetailSuffix, System.StringComparison.Ordinal); }, key);
                    // Stored after the trim, so the new detail picture stays.
                    pictures[key] = loaded;
                    ready();
                });
            });
            return null;
        }

        void ShowDetails()
        {
            MissionInfo mission = Selected();
            ((FrameworkElement)Root.FindName("NoSelection")).Visibility = mission == null ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)Root.FindName("Details")).Visibility = mission == null ? Visibility.Collapsed : Visibility.Visible;
            if (mission == null) return;

            Border picture = (Border)Root.FindName("Picture");
            // The "Raised" brush stands in while the picture decodes, or when the map has none.
            picture.Background = Picture(mission, DetailPictureWidth, delegate
            {
                // Redrawn only if the same map is still selected when its picture arrives.
                MissionInfo now = Selected(); if (now != null && Key(now) == Key(mission)) ShowDetails();
            }) ?? Xaml.Brush("Raised");

            Text("NameText", mission.Name);
            Text("ByText", mission.Multiplayer ? "Multiplayer map " + mission.Id
                : AreaName(mission) + "  ·  mission " + mission.Id);
            // A generic description built from the number is not worth showing.
            string description = mission.Description;
            // e.g. "Mission 3 Desc" is dropped, as is a description that only repeats the name.
            if (description.StartsWith("Mission ") && description.EndsWith(" Desc")) description = "";
            Text("DescriptionText", description.Equals(mission.Name, System.StringComparison.OrdinalIgnoreCase) ? "" : description);

            // Who adds and changes the map, and where it lives.
            WrapPanel facts = (WrapPanel)Root.FindName("Facts");
            facts.Children.Clear();
            string added = AddedBy(mission);
            List<string> changed = ChangedBy(mission);
            if (mission.Multiplayer)
                facts.Children.Add(Fact(added != null ? "Added by " + added : "Game map"));
            foreach (string mod in changed) facts.Children.Add(Fact("Changed by " + mod));
            facts.Children.Add(Fact(mission.Folder));
            // A clash: two maps claiming the same number.
            foreach (MissionInfo other in missions)
                if (other.Multiplayer == mission.Multiplayer && other.Id == mission.Id && Key(other) != Key(mission))
                    facts.Children.Add(Fact("Same number as " + other.Name + "!"));

            TextBlock note = (TextBlock)Root.FindName("NoteText");
            rotationBox.Visibility = mission.Multiplayer ? Visibility.Visible : Visibility.Collapsed;
            // Only a map added by an enabled mod can be removed here.
            removeButton.Visibility = added != null ? Visibility.Visible : Visibility.Collapsed;
            if (mission.Multiplayer)
            {
                rotationBox.IsChecked = rotation.Contains(mission.Id);
                // Without networkconfig.cfg there is nothing to write the rotation to.
                rotationBox.IsEnabled = hasRotation;
                note.Text = hasRotation ? "" : "No networkconfig.cfg yet. Start IGI 2 once.";
                mainButton.Content = "Find servers on this map";
            }
            else
            {
                note.Text = "";
                mainButton.Content = "Play mission";
            }
        }

        static Border Fact(string text)
        {
            return new Border
            {
                BorderBrush = Xaml.Brush("LineStrong"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock { Text = text, Foreground = Xaml.Brush("Text2"), FontSize = 12 },
            };
        }

        void Text(string name, string text) { ((TextBlock)Root.FindName(name)).Text = text; }

        void Play(MissionInfo mission)
        {
            // e.g. mission 3 in a window starts igi2.exe with "Level3 Window".
            launcher.Start("igi2.exe", "Level" + mission.Id.ToString(CultureInfo.InvariantCulture)
                + (windowed() ? " Window" : ""), "Starting " + mission.Name + "...", true);
        }

        // Put a multiplayer map in (or out of) the server rotation. While the
        // own server runs, its rotation is changed under My server.
        void SetRotation()
        {
            MissionInfo mission = Selected();
            if (mission == null || !launcher.HasGame) return;
            bool inRotation = rotationBox.IsChecked == true;
            try
            {
                // The check comes before the config is read, so a running server's rotation is
                // never written from here.
                if (ServerProcess.IsRunning(launcher.GameFolder))
                    throw new ModException("Your server is running. Change its rotation under My server, or stop it.");
                ServerConfig config = ServerConfig.Load(launcher.GameFolder);
                if (config == null) throw new ModException("No networkconfig.cfg yet. Start IGI 2 once.");
                config.SetMap(mission.Id, inRotation);
                config.Save();
                launcher.Status(mission.Name + (inRotation ? " is in the server rotation." : " is out of the server rotation."));
            }
            catch (ModException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            catch (System.UnauthorizedAccessException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            // Reloaded even after a failure, so the box shows the rotation as saved.
            Reload();
        }

        // A map from a zip: imported, switched on when it really has a map in
        // it, and put in the rotation by the player once it can be played.
        void AddMap()
        {
            if (!launcher.EnsureGameFolder()) return;
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add a multiplayer map",
                Filter = "Map zips (*.zip)|*.zip",
            };
            if (dialog.ShowDialog(launcher.Owner) != true) return;
            string folder = launcher.GameFolder;
            string id = null;
            try
            {
                // The imported mod is found again by the id Import returns.
                id = Mods.Import(folder, dialog.FileName);
                ModInfo mod = Mods.LoadMods(folder).Find(delegate(ModInfo m) { return m.Id == id; });
                if (mod == null || Mods.MapFolders(mod).Count == 0)
                {
                    launcher.Error("No map in this zip", Path.GetFileName(dialog.FileName)
                        + " has no MISSIONS\\multiplayer\\<map>\\mission.qvm. Added under Installed, switched off.");
                    // Switched to multiplayer before Reload, so the new list is built with that
                    // filter.
                    multiplayerChip.IsChecked = true;        // show it among the maps
                    Reload();
                    return;
                }
                Mods.Enable(folder, mod);
                launcher.Status(mod.Name + " is added. Put it in the rotation to host it.");
            }
            catch (ModException ex) { launcher.Error("Could not add the map", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not add the map", ex.Message); }
            catch (InvalidDataException ex) { launcher.Error("Could not add the map", Path.GetFileName(dialog.FileName) + " is not a readable zip: " + ex.Message); }
            catch (System.UnauthorizedAccessException ex) { launcher.Error("Could not add the map", ex.Message); }
            // Also reached after an error, so the list reflects whatever was imported.
            multiplayerChip.IsChecked = true;            // show the map among the multiplayer ones
            Reload();
        }

        // Remove the mod behind a multiplayer map. Maps added by hand in the
        // game folder are not the launcher's to remove.
        void RemoveMap()
        {
            MissionInfo mission = Selected();
            string name = mission == null ? null : AddedBy(mission);
            ModInfo mod;
            // Nothing happens for a game map, or for a map whose mod is switched off.
            if (name == null || !modsByName.TryGetValue(name, out mod)) return;
            // A mod with an installed market version counts as downloaded.
            bool markedAsDownload = Market.InstalledVersion(launcher.GameFolder, mod.Id) != null;
            if (!Dialog.Ask(launcher.Owner, "Remove " + mission.Name + "?",
                (markedAsDownload ? "The mod " + name + " is removed" : "The mod " + name + " is switched off") + ", with everything it changes."))
                return;
            try
            {
                // A downloaded mod is removed, any other one is switched off.
                if (markedAsDownload) Market.Remove(launcher.GameFolder, mod.Id);
                else Mods.Disable(launcher.GameFolder, mod);
                launcher.Status(mission.Name + " is removed.");
            }
            catch (ModException ex) { launcher.Error("Could not remove the map", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not remove the map", ex.Message); }
            catch (System.UnauthorizedAccessException ex) { launcher.Error("Could not remove the map", ex.Message); }
            Reload();
        }
    }
}
