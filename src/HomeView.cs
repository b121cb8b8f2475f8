/*
 * Builds the launcher's home page from HomeView.xaml and keeps it in step with the chosen game
 * folder. Activate refreshes every panel: the campaign mission strip with its hero card for the
 * selected mission, the live server tiles taken from PlayView, the level editor card, and a setup
 * summary read on a pool thread. Tile and card pictures load through Picture, which caches brushes
 * by key and calls back on the UI thread when a load finishes. GameFolderChanged empties that
 * cache and forces the missions to reload. Clicks on tabs, servers and the main menu leave through
 * the delegates given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    sealed class HomeView
    {
        /// <summary>
        /// Caps the tiles in the peek strip; the player and server totals above them still count
        /// every online server.
        /// </summary>
        const int MaxServerTiles = 20;

        public readonly FrameworkElement Root;

        readonly Launcher launcher;
        readonly PlayView play;
        /// <summary>
        /// Asked each time a game starts or the setup is read, so a change to the setting takes
        /// effect without rebuilding the view.
        /// </summary>
        readonly Func<bool> windowed;
        readonly ListBox missionList;
        readonly ItemsControl serverPeek;
        readonly Button playMissionButton;
        readonly Button editorButton;

        /// <summary>
        /// The game folder the mission list was built for, or null when no game is set; Activate
        /// reloads the missions only when the current folder differs.
        /// </summary>
        string loadedFor;
        /// <summary>
        /// Counts campaign missions only, for the "MISSION n OF m" label; multiplayerMaps is kept
        /// for the editor card.
        /// </summary>
        int missionCount;
        int multiplayerMaps;
        /// <summary>
        /// Starts at -1 so the editor card shows no map-mod count until the first setup read, and
        /// so that read always differs from it and redraws the card, even when it finds 0.
        /// </summary>
        int mapMods = -1;

        /// <summary>
        /// Brushes by key. A null value means a load is still running or produced no picture; a key
        /// that is present with null is not loaded again until GameFolderChanged clears the cache.
        /// </summary>
        readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        /// <summary>
        /// Callbacks for keys whose load is in flight. The list object also tells a finishing load
        /// whether it still belongs to the current folder.
        /// </summary>
        readonly Dictionary<string, List<Action>> waiting = new Dictionary<string, List<Action>>();

        /// <summary>
        /// Wires the controls once; the content is filled in later by Activate. startGame, open and
        /// pickServer are called only from click handlers, open with a tab name such as
        /// "TabServers". Because the view subscribes to play.ServersChanged, the tiles redraw
        /// whenever PlayView's list changes, even while this page is hidden.
        /// </summary>
        public HomeView(Launcher launcher, PlayView play, Func<bool> windowed,
            Action startGame, Action<string> open, Action<ServerInfo> pickServer)
        {
            this.launcher = launcher;
            this.play = play;
            this.windowed = windowed;

            Root = Xaml.Load<FrameworkElement>("HomeView.xaml");
            missionList = Xaml.Find<ListBox>(Root, "MissionList");
            serverPeek = Xaml.Find<ItemsControl>(Root, "ServerPeek");
            playMissionButton = Xaml.Find<Button>(Root, "PlayMissionButton");
            editorButton = Xaml.Find<Button>(Root, "EditorButton");

            missionList.SelectionChanged += (a, b) => ShowMission();
            missionList.MouseDoubleClick += (sender, e) =>
            {
                // ContainerFromElement finds an item container only when the double-click lands
                // inside a mission row, so a double-click on the scroll bar or on empty space
                // starts nothing.
                if (ItemsControl.ContainerFromElement(missionList, e.OriginalSource as DependencyObject) != null)
                    PlayMission();
            };
            playMissionButton.Click += (a, b) => PlayMission();

            Xaml.Find<Button>(Root, "MainMenuButton").Click += (a, b) => startGame();
            Xaml.Find<Button>(Root, "FindServerButton").Click += (a, b) => open("TabServers");
            Xaml.Find<Button>(Root, "HostServerButton").Click += (a, b) => open("TabHost");
            Xaml.Find<Button>(Root, "MapsButton").Click += (a, b) => open("TabMaps");
            editorButton.Click += (a, b) => StartEditor();

            // One routed handler on the strip catches the Click that bubbles up from any tile
            // button. The tile's DataContext is its HomeServerRow; clicks from anything without
            // one are ignored.
            serverPeek.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                var row = ((FrameworkElement)e.OriginalSource).DataContext as HomeServerRow;
                if (row != null) pickServer(row.Info);
            }));

            // Each Button in SetupRows carries its tab name in Tag, and the cast throws for a tile
            // whose Tag is some other type. tab is a fresh variable in each iteration, so each
            // lambda opens its own tab.
            foreach (var tile in Xaml.Find<Panel>(Root, "SetupRows").Children.OfType<Button>())
            {
                string tab = (string)tile.Tag;
                tile.Click += (a, b) => open(tab);
            }

            WheelScrollsSideways(missionList);
            WheelScrollsSideways(Xaml.Find<ScrollViewer>(Root, "ServerScroll"));

            play.ServersChanged += ShowMultiplayer;
        }

        public void Activate()
        {
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // Comparing with loadedFor skips the disk read when the folder has not changed; a null
            // game gives an empty list.
            if (loadedFor != game) LoadMissions(game);
            ShowMission();
            // Must be set before ShowMultiplayer, which reads it to choose between "starting" and
            // "off" for the own-server line.
            ownServerRunning = game != null && ServerProcess.IsRunning(game);
            ShowMultiplayer();
            ShowEditor(game);
            // Returns at once; its results reach the page later, on the UI thread.
            ReadSetup(game);
        }

        public void GameFolderChanged()
        {
            // "\0" equals neither null nor any folder path, so the Activate call below always
            // reloads the missions. The caches are emptied so that no brush or pending load from
            // the previous folder is used.
            loadedFor = "\0";
            pictures.Clear();
            waiting.Clear();
            Activate();
        }

        // The tiles lie side by side, so a wheel clicking up and down
        // covers a lot of ground for nothing.
        static void WheelScrollsSideways(FrameworkElement element)
        {
            element.PreviewMouseWheel += (sender, e) =>
            {
                // A ListBox holds its ScrollViewer inside its template, so it is searched for on
                // each wheel event; before the template is built none is found and the wheel keeps
                // its usual behaviour. When nothing overflows sideways, ScrollableWidth is 0 and
                // the event passes through as well.
                ScrollViewer scroll = element as ScrollViewer ?? Child<ScrollViewer>(element);
                if (scroll == null || scroll.ScrollableWidth <= 0) return;
                // Wheel up gives a positive Delta, so the offset drops and the strip moves left.
                scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta); // 120 per click
                // Handled stops the same event from also scrolling the list vertically.
                e.Handled = true;
            };
        }

        /// <summary>
        /// Depth-first search of the visual tree. Each child is tested before its own descendants
        /// and before the next sibling, and the first match wins. Returns null when the parent has
        /// no children or nothing matches.
        /// </summary>
        static T Child<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? Child<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        void LoadMissions(string game)
        {
            loadedFor = game;
            var all = game != null ? Missions.Load(game) : new List<MissionInfo>();
            // Multiplayer maps are only counted here, for the editor card; the strip shows the
            // rest.
            multiplayerMaps = all.Count(m => m.Multiplayer);

            // Sorted by Id, so the numbering follows Id order: Ids 1, 2 and 5 become Mission 1, 2
            // and 3.
            var campaign = all.Where(m => !m.Multiplayer).OrderBy(m => m.Id).ToList();
            missionCount = campaign.Count;
            Text("MissionCount", missionCount == 0 ? ""
                : missionCount + " missions  ·  double-click to play");

            // Read before ShowMissionRows replaces ItemsSource, so a reload keeps the user's
            // selection by Id. With nothing selected, the last played mission from the settings is
            // picked.
            MissionInfo keep = Picked();
            int pick = keep != null ? keep.Id : launcher.Settings.LastMission;
            ShowMissionRows(campaign, pick);
        }

        void ShowMissionRows(List<MissionInfo> campaign, int pick)
        {
            var rows = new List<MissionRow>();
            for (int i = 0; i < campaign.Count; i++)
            {
                // LastVisibility marks only the row of the last mission started. Name falls back
                // to the folder name when the mission has none.
                var row = new MissionRow
                {
                    Mission = campaign[i],
                    Index = i + 1,
                    Number = "Mission " + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Name = campaign[i].Name.Length > 0 ? campaign[i].Name : campaign[i].FolderName,
                    LastVisibility = campaign[i].Id == launcher.Settings.LastMission
                        ? Visibility.Visible : Visibility.Collapsed
                };
                // A for loop shares i across all iterations, so the lambdas below capture this
                // per-iteration copy instead.
                var mission = campaign[i];
                // Tile art uses the "tile:" key at width 320, cached apart from the 1600 "hero:"
                // picture of the same mission. A cached brush is set at once; otherwise the
                // callback sets row.Art when the load finishes.
                row.Art = Picture("tile:" + mission.Folder,
                    game => MapArt.LoadMission(game, mission.Id, mission.Folder, 320),
                    brush => row.Art = brush);
                rows.Add(row);
            }

            // Setting SelectedItem raises SelectionChanged, which redraws the hero card through
            // ShowMission. When pick is not in the list the first row is chosen; an empty list
            // leaves nothing selected and nothing to scroll to.
            missionList.ItemsSource = rows;
            var keep = rows.FirstOrDefault(r => r.Mission.Id == pick) ?? rows.FirstOrDefault();
            missionList.SelectedItem = keep;
            if (keep != null) missionList.ScrollIntoView(keep);
        }

        /// <summary>
        /// Returns the mission object of the selected row. ShowMission compares it by reference to
        /// drop late hero pictures.
        /// </summary>
        MissionInfo Picked()
        {
            var row = missionList.SelectedItem as MissionRow;
            return row != null ? row.Mission : null;
        }

        void ShowMission()
        {
            var row = missionList.SelectedItem as MissionRow;
            playMissionButton.IsEnabled = row != null;

            var single = Xaml.Find<TextBlock>(Root, "SingleText");
            var art = Xaml.Find<System.Windows.Controls.Border>(Root, "SingleArt");
            // With no selection, the text tells apart a missing game folder (loadedFor null) from
            // a folder that has no campaign missions.
            if (row == null)
            {
                Text("SingleLabel", "SINGLE PLAYER");
                Text("SingleTitle", loadedFor == null ? "IGI 2: Covert Strike" : "Campaign");
                single.Text = loadedFor == null
                    ? "Pick your game folder (igi2.exe) in Settings, Game."
                    : "No missions found in this game folder.";
                single.Visibility = Visibility.Visible;
                art.Background = null;
                return;
            }

            // The label reads CONTINUE only for the mission started last, for example "CONTINUE ·
            // MISSION 3 OF 14".
            bool continuing = row.Mission.Id == launcher.Settings.LastMission;
            Text("SingleLabel", (continuing ? "CONTINUE" : "CAMPAIGN")
                + "  ·  MISSION " + row.Index + " OF " + missionCount);
            Text("SingleTitle", row.Name);
            string about = row.Mission.Description.Trim();
            // A description equal to the title, ignoring case, is hidden rather than shown twice;
            // an empty one is hidden too.
            bool shown = about.Length > 0
                && !about.Equals(row.Name, StringComparison.CurrentCultureIgnoreCase);
            single.Text = shown ? about : "";
            single.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

            var mission = row.Mission;
            // The callback sets the card only if this mission is still selected when the picture
            // arrives, so a slow load for an earlier pick does not overwrite the current card.
            art.Background = Picture("hero:" + mission.Folder,
                game => MapArt.LoadMission(game, mission.Id, mission.Folder, 1600),
                brush =>
                {
                    if (Picked() == mission) art.Background = brush;
                });
        }

        /// <summary>
        /// Saves the mission as last played, then starts the game with an argument such as
        /// "Level7", or "Level7 Window" when windowed. The rows are rebuilt from the same missions
        /// with this Id picked, which moves the last-played mark and the CONTINUE label. The cast
        /// holds because ShowMissionRows is the only place that sets ItemsSource.
        /// </summary>
        void PlayMission()
        {
            MissionInfo mission = Picked();
            if (mission == null) return;
            launcher.Settings.LastMission = mission.Id;
            launcher.Start("igi2.exe",
                "Level" + mission.Id.ToString(CultureInfo.InvariantCulture) + (windowed() ? " Window" : ""),
                "Starting " + mission.Name + "...", true);
            var rows = (List<MissionRow>)missionList.ItemsSource;
            ShowMissionRows(rows.Select(r => r.Mission).ToList(), mission.Id);
        }

        void ShowMultiplayer()
        {
            // Busiest servers come first, with ties broken by lower ping. Offline entries are left
            // out of every count and tile.
            var servers = play.Servers.Where(s => !s.Offline)
                .OrderByDescending(s => s.NumPlayers).ThenBy(s => s.Ping).ToList();
            int players = servers.Sum(s => s.NumPlayers);
            int occupied = servers.Count(s => s.NumPlayers > 0);
            // A server counts as Seltavo when its version string contains "nxp", in any case.
            int tagged = servers.Count(s => s.Version.IndexOf("nxp", StringComparison.OrdinalIgnoreCase) >= 0);

            // With no servers, the wording depends on whether PlayView is still refreshing.
            if (servers.Count == 0)
            {
                Text("MultiTitle", play.Refreshing ? "Looking for servers..." : "No servers right now");
                Text("MultiText", "");
                Text("ServerEmpty", play.Refreshing
                    ? "Loading the server list..." : "No server answered. Try All servers.");
            }
            else
            {
                Text("MultiTitle", players == 1 ? "1 player online" : players + " players online");
                // For example, 5 servers with players on 2 reads "on 2 of 5 servers", followed by
                // the tagged count if any; 3 servers with nobody on them reads "3 servers, all
                // empty".
                Text("MultiText", (occupied == 0
                        ? servers.Count + (servers.Count == 1 ? " server, empty" : " servers, all empty")
                        : "on " + occupied + " of " + servers.Count + " servers")
                    + (tagged > 0 ? "  ·  " + tagged + " with Seltavo" : ""));
                Text("ServerEmpty", "");
            }

            var peek = new List<HomeServerRow>();
            foreach (var server in servers.Take(MaxServerTiles))
            {
                // A server with no name shows its join address, or its query address when there is
                // none. A non-null ListedAddress marks the user's own server and prefixes the
                // subtitle. Tip falls back to the empty text when PlayerNames(16) returns null.
                var row = new HomeServerRow
                {
                    Info = server,
                    MapKey = MapArt.Key(server.Map),
                    Name = server.Name.Length > 0 ? server.Name : (server.JoinAddress ?? server.QueryAddress).ToString(),
                    Sub = (server.ListedAddress != null ? "Your server  ·  " : "") + server.Map
                        + (server.Mode.Length > 0 ? "  ·  " + server.Mode : ""),
                    Players = server.NumPlayers + " / " + server.MaxPlayers,
                    Tip = server.PlayerNames(16) ?? "Empty. Click to open in All servers.",
                    Ping = server.Ping.ToString(CultureInfo.InvariantCulture),
                    PingBrush = PlayView.PingBrush(server.Ping)
                };
                string map = server.Map, key = row.MapKey;
                // Tiles share one load per map key: when the picture arrives, the callback sets
                // the art on every row with this key in whatever list is shown at that moment. A
                // map whose key is empty gets no picture.
                row.Art = key.Length == 0 ? null : Picture("map:" + key,
                    game => MapArt.Load(game, map, 480),
                    brush =>
                    {
                        var rows = serverPeek.ItemsSource as List<HomeServerRow>;
                        if (rows != null) foreach (var t in rows.Where(t => t.MapKey == key)) t.Art = brush;
                    });
                peek.Add(row);
            }
            serverPeek.ItemsSource = peek;

            // The first server with a ListedAddress counts as the user's own. If none is listed
            // but a server process was found at Activate, the line shows it as starting. The dot
            // borrows the ping colours for 0 and 120.
            var own = servers.FirstOrDefault(s => s.ListedAddress != null);
            var dot = Xaml.Find<System.Windows.Shapes.Ellipse>(Root, "OwnDot");
            if (own != null)
            {
                Text("OwnServerText", "Your server: " + own.Map + ", "
                    + own.NumPlayers + " / " + own.MaxPlayers);
                dot.Fill = PlayView.PingBrush(0);
            }
            else if (ownServerRunning)
            {
                Text("OwnServerText", "Your server: starting, not listed yet");
                dot.Fill = PlayView.PingBrush(120);
            }
            else
            {
                Text("OwnServerText", "Your server is off");
                dot.Fill = Xaml.Brush("Text4");
            }
        }

        /// <summary>
        /// The editor button is enabled only when Game.EditorProgram finds a program in the folder.
        /// The map-mod count joins the maps line only once a setup read has set mapMods above 0,
        /// for example "12 multiplayer maps, 2 map mods".
        /// </summary>
        void ShowEditor(string game)
        {
            string program = game != null ? Game.EditorProgram(game) : null;
            editorButton.IsEnabled = program != null;
            // The Seltavo editor counts as present if either the plugin DLL or the nxpeditor folder
            // exists.
            bool seltavo = game != null
                && (File.Exists(Path.Combine(game, "plugins\\igi2_unified.dll"))
                    || Directory.Exists(Path.Combine(game, "plugins\\nxpeditor")));
            Text("EditorText", program == null
                ? "No level editor in this game folder"
                : "Opens " + program + (seltavo ? ", Seltavo editor in it" : ""));
            Xaml.Find<TextBlock>(Root, "EditorText").ToolTip = program == null
                ? "Comes with the Seltavo full build." : null;
            Text("EditorMaps", game == null ? ""
                : multiplayerMaps + (multiplayerMaps == 1 ? " multiplayer map" : " multiplayer maps")
                + (mapMods > 0 ? ", " + mapMods + (mapMods == 1 ? " map mod" : " map mods") : ""));

            var art = Xaml.Find<System.Windows.Controls.Border>(Root, "EditorArt");
            // The editor card always shows the Timberland map art, loaded at width 640 and cached
            // under its own key.
            art.Background = game == null ? null : Picture("map:timberland",
                folder => MapArt.Load(folder, "Timberland", 640),
                brush => art.Background = brush);
        }

        /// <summary>
        /// Checks the folder again at click time instead of relying on the button state, and opens
        /// level100, windowed when that setting is on.
        /// </summary>
        void StartEditor()
        {
            string program = launcher.HasGame ? Game.EditorProgram(launcher.GameFolder) : null;
            if (program != null)
                launcher.Start(program, "level100" + (windowed() ? " Window" : ""), "Level editor started.", false);
        }

        /// <summary>
        /// Counts ReadSetup calls. Each pool read keeps its own number, and its result is shown
        /// only if no later read has started since.
        /// </summary>
        int setupRead;
        bool ownServerRunning;

        void ReadSetup(string game)
        {
            int read = ++setupRead;
            if (game == null)
            {
                // Without a game, every setup line shows a dash.
                ShowSetup(new Setup { Seltavo = "-", Graphics = "-", Screen = "-", Frames = "-", Counter = "-", Mods = "-" });
                return;
            }

            // The settings are read here on the UI thread and passed in, so the pool thread works
            // only with these plain values.
            bool window = windowed(), borderless = launcher.Settings.BorderlessWindowed;
            bool fix = launcher.Settings.GraphicsFix, unlimited = launcher.Settings.UnlimitedFrames;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var setup = Read(game, window, borderless, fix, unlimited);
                launcher.OnUi(() =>
                {
                    if (read != setupRead) return;
                    ShowSetup(setup);
                    // A change in the map-mod count redraws the editor card, which prints that
                    // count.
                    if (mapMods != setup.MapMods)
                    {
                        mapMods = setup.MapMods;
                        ShowEditor(launcher.HasGame ? launcher.GameFolder : null);
                    }
                });
            });
        }

        /// <summary>
        /// Builds every setup line from files in the game folder, each through Safe, so one
        /// unreadable file turns only its own line into a dash. The plugin is the first whose file
        /// name starts with igi2_unified, ignoring case, and it also decides the counter line.
        /// </summary>
        static Setup Read(string game, bool window, bool borderless, bool fix, bool unlimited)
        {
            var setup = new Setup();
            var plugin = (Safe(() => Mods.LoadPlugins(game)) ?? new List<PluginInfo>())
                .FirstOrDefault(p => p.FileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase));
            // For example, a disabled plugin with no version reads "Installed, off".
            setup.Seltavo = plugin == null ? "Not installed"
                : (plugin.Version.Length > 0 ? plugin.Version : "Installed") + (plugin.Enabled ? "" : ", off");

            // A d3d8 setup that GraphicsFix recognises shows the renderer picked by the
            // graphics-fix setting; Kind.Other means a d3d8.dll it does not know.
            setup.Graphics = Safe(() =>
                GraphicsFix.Current(game) != GraphicsFix.Kind.Other
                    ? (fix ? "DirectX 11" : "Direct3D 8")
                    : "Own d3d8.dll");

            setup.Screen = Safe(() =>
            {
                string graphics = GameConfig.PathOf(game);
                string size = null;
                if (File.Exists(graphics))
                {
                    GameConfig config = GameConfig.Load(graphics);
                    string width = config.Option("GOGfxDisp", 0), height = config.Option("GOGfxDisp", 1);
                    if (width != null && height != null) size = width + " × " + height;
                }
                // Borderless wins over windowed, and both win over the resolution from the config
                // file, such as "1920 × 1080"; with no file, or a missing width or height, it
                // reads "Game default".
                return borderless ? "Borderless" : window ? "Windowed" : size ?? "Game default";
            });

            setup.Frames = Safe(() =>
            {
                string patch = Path.Combine(game, "IGI2Patch.ini");
                string limit = File.Exists(patch) ? IniFile.Load(patch).Get("NewFPSLimiterPatch", "MaxRenderFPS") : null;
                int cap;
                // No patch file, no key, or a value that is not a whole number keeps the game
                // default.
                if (!int.TryParse((limit ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cap))
                    return "Game default";
                // A negative cap follows the monitor. A cap of 0 shows Unlimited only when
                // unlimited frames is set or FrameLimit.ZoomFixed reports true, and the monitor
                // rate otherwise. A cap of 144 reads "144 FPS".
                return cap < 0 ? "Monitor rate"
                    : cap == 0 ? (unlimited || FrameLimit.ZoomFixed(game) ? "Unlimited" : "Monitor rate")
                    : cap + " FPS";
            });

            // The counter line is read only when the plugin is installed and enabled. A missing
            // file or key counts as On; only a trimmed value of "0" turns it off.
            setup.Counter = plugin == null || !plugin.Enabled ? "Needs Seltavo"
                : Safe(() =>
                {
                    string config = Path.Combine(game, "plugins\\igi2_unified.ini");
                    string value = File.Exists(config)
                        ? IniFile.Load(config).Get("Presentation", "ShowCounters") : null;
                    return value == null || value.Trim() != "0" ? "On" : "Off";
                });

            // A failed read counts as no mods. The line reads like "2 of 5 on".
            var mods = Safe(() => Mods.LoadMods(game)) ?? new List<ModInfo>();
            int enabled = mods.Count(m => m.Enabled);
            setup.Mods = mods.Count == 0 ? "None"
                : enabled + " of " + mods.Count + " on";
            // A mod whose kinds cannot be read does not count as a map mod.
            setup.MapMods = mods.Count(m =>
            {
                var kinds = Safe(() => Mods.Kinds(m));
                return kinds != null && kinds.Contains("Maps");
            });
            return setup;
        }

        // Whatever the folder throws (a missing one, one this account
        // cannot read, a half-written file) becomes a dash for its line,
        // because a throw escaping the pool thread would shut the whole
        // program down.
        static T Safe<T>(Func<T> read) where T : class
        {
            // Only these four exception types are caught; any other still propagates. A failed
            // string read returns "-", and any other type returns null, which callers replace with
            // an empty list or treat as false.
            try { return read(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidDataException) { }
            catch (ArgumentException) { }
            return typeof(T) == typeof(string) ? (T)(object)"-" : null;
        }

        void ShowSetup(Setup setup)
        {
            Text("SetupSeltavo", setup.Seltavo);
            Text("SetupGraphics", setup.Graphics);
            Text("SetupScreen", setup.Screen);
            Text("SetupFrames", setup.Frames);
            Text("SetupCounter", setup.Counter);
            Text("SetupMods", setup.Mods);
        }

        // A picture only once: ask this game for it, answer now (the cache
        // may still be empty) and again when it lands.
        Brush Picture(string key, Func<string, BitmapSource> read, Action<Brush> ready)
        {
            Brush brush;
            // A cached brush is returned at once and ready is not called; callers apply the
            // returned value themselves.
            if (pictures.TryGetValue(key, out brush) && brush != null) return brush;
            // Without a game folder nothing is loaded or cached.
            if (!launcher.HasGame) return null;

            List<Action> queue;
            // A load for this key is already running: ready joins its list and runs when that load
            // finishes.
            if (waiting.TryGetValue(key, out queue)) { queue.Add(() => ready(pictures[key])); return null; }
            // A key present with null but no waiting list means an earlier load found no picture;
            // it is not retried.
            if (pictures.ContainsKey(key)) return null;

            // Null marks the key as loading. The list is kept in mine so the finishing load can
            // tell whether GameFolderChanged has removed or replaced it.
            pictures[key] = null;
            List<Action> mine = waiting[key] = new List<Action> { () => ready(pictures[key]) };
            // The folder is captured here, so the pool thread reads from the folder the request
            // was made for.
            string game = launcher.GameFolder;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                BitmapSource source = read(game);
                ImageBrush loaded = null;
                if (source != null)
                {
                    // The viewbox keeps the lower 58% of the image, from 42% down, and
                    // UniformToFill fills the target while keeping the aspect ratio.
                    loaded = new ImageBrush(source)
                    {
                        Stretch = Stretch.UniformToFill,
                        Viewbox = new System.Windows.Rect(0.0, 0.42, 1.0, 0.58),
                        ViewboxUnits = BrushMappingMode.RelativeToBoundingBox
                    };
                    // Freezing lets a brush made on the pool thread be used on the UI thread.
                    loaded.Freeze();
                }
                launcher.OnUi(() =>
                {
                    List<Action> list;
                    // GameFolderChanged clears the waiting lists, so a load started for the old
                    // folder is dropped here, also when a new load of the key made a list anew.
                    if (!waiting.TryGetValue(key, out list) || list != mine) return; // folder changed
                    waiting.Remove(key);
                    if (key.StartsWith("hero:", StringComparison.Ordinal)) // only the last one asked for stays
                        Xaml.KeepOnly(pictures, k => k.StartsWith("hero:", StringComparison.Ordinal), key);
                    // If nothing loaded, the key keeps null and no callback runs, so the places
                    // that asked keep their empty art. Each callback reads pictures[key] at the
                    // moment it runs.
                    pictures[key] = loaded;
                    if (loaded != null) foreach (var next in list) next();
                });
            });
            return null;
        }

        /// <summary>
        /// Looks the TextBlock up by name on every call.
        /// </summary>
        void Text(string name, string text)
        {
            Xaml.Find<TextBlock>(Root, name).Text = text;
        }

        /// <summary>
        /// Carries the setup lines and the map-mod count from the pool thread to the UI thread.
        /// </summary>
        sealed class Setup
        {
            public string Seltavo, Graphics, Screen, Frames, Counter, Mods;
            public int MapMods;
        }
    }
}
