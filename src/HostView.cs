/*
 * Runs the hosting page in two states: a setup form that edits the server's files and starts it,
 * and a running view that watches a server. The watched server is one this view started, one left
 * running from an earlier launch and found by Activate, or a remote one reached only through its
 * admin panel. While running, a two-second timer calls Poll, which checks the process, renews the
 * router lease, checks the master server list and asks the panel for its state and console lines.
 * Network calls run on the thread pool and come back through launcher.OnUi, where a result is
 * dropped if its panel or server is gone. The fields server, panel, remote and running record
 * which case applies, and Disconnected clears all of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace JalsaNex
{
    // Host a game. Creates a server, or manages one over the network through its admin panel.
    sealed class HostView
    {
        /// <summary>
        /// Poll renews the lease after 1200 seconds, well inside these 3600.
        /// </summary>
        const int RouterLeaseSeconds = 3600;
        /// <summary>
        /// Frozen once, so the same brush can be shared by every row and marker.
        /// </summary>
        static readonly Brush Green = Frozen(Color.FromRgb(74, 222, 128));
        static readonly Brush Yellow = Frozen(Color.FromRgb(250, 204, 21));
        static readonly Brush Red = Frozen(Color.FromRgb(248, 113, 113));
        public readonly FrameworkElement Root;

        readonly Launcher launcher;
        readonly ScrollViewer setup;
        readonly FrameworkElement run;
        readonly TextBlock statusLine;
        readonly Button stopButton;

        readonly TextBox nameBox;
        readonly TextBox passwordBox;
        readonly ComboBox playersBox;
        readonly CheckBox publicBox;
        readonly CheckBox routerBox;
        readonly CheckBox clanAnnounceBox;
        readonly TextBox staffTokenBox;
        readonly ClanDirectory clans;
        readonly TextBlock routerText;
        /// <summary>
        /// The port last opened on the router, used for renewal and for closing it.
        /// </summary>
        int routerPort;
        /// <summary>
        /// Set by FindCard; null hides the LAN line and stops OpenRouterPort.
        /// </summary>
        IPAddress lanAddress;
        readonly TextBox portBox;
        readonly TextBlock mapsText;
        readonly WrapPanel mapChips;
        readonly TextBox remoteAddressBox;
        readonly PasswordBox remotePasswordBox;

        readonly ListBox playerList;
        readonly TextBlock noPlayers;
        readonly TextBlock playersHead;
        readonly RadioButton chatChip;
        readonly ListBox lineList;
        readonly TextBox sayBox;
        readonly TextBlock noteText;

        readonly Button startButton;
        readonly FrameworkElement mapButtons;
        readonly Border mapPicture;
        readonly TextBlock mapName;
        readonly TextBlock mapSub;
        readonly Ellipse listingDot;
        readonly TextBlock listingText;
        readonly TextBlock listingHint;
        readonly Button checkButton;
        readonly TextBlock addressText;
        readonly TextBlock lanText;
        readonly FrameworkElement rotationPanel;
        readonly ItemsControl rotationList;
        readonly FrameworkElement panelInfo;
        readonly TextBlock panelText;
        readonly Button openPanelButton;
        readonly Button copyPasswordButton;

        readonly DispatcherTimer timer;
        Process server;                 // what we own
        /// <summary>
        /// Null when the server has no admin panel; everything Poll reads goes through it.
        /// </summary>
        PanelClient panel;
        string panelPassword;           // for the browser link
        bool remote;                    // managing a server on another PC
        /// <summary>
        /// Allows one panel request at a time, so timer ticks and the extra polls after commands
        /// cannot overlap.
        /// </summary>
        bool polling;
        string panelError;
        /// <summary>
        /// The latest panel state, null until the first answer arrives; StopServer counts its
        /// players and RotationAction counts its active maps.
        /// </summary>
        PanelState last;
        /// <summary>
        /// The console sequence number returned by the panel's last answer, passed back on the next
        /// call to Console.
        /// </summary>
        int consoleSeq;
        /// <summary>
        /// Holds at most the newest 400 lines, including locally echoed commands.
        /// </summary>
        readonly List<HostLineRow> consoleLines = new List<HostLineRow>();
        ServerSettings running;         // what the running server was set up with
        DateTime startedAt;
        /// <summary>
        /// Tracks which clan players have already been seen, for AnnounceArrivals.
        /// </summary>
        readonly ClanArrivals arrivals = new ClanArrivals();
        /// <summary>
        /// Filled by LookUpPublicAddress or by a listing check; publicLookedUp tells an unfinished
        /// lookup apart from one that found nothing.
        /// </summary>
        IPAddress publicAddress;
        bool publicLookedUp;
        /// <summary>
        /// The UPnP gateway found by the last OpenRouterPort, reused for renewals and closing.
        /// </summary>
        UpnpGateway gateway;
        /// <summary>
        /// When the lease was last renewed successfully; MinValue before any renewal.
        /// </summary>
        DateTime routerRenewedAt = DateTime.MinValue;
        bool routerOpen;
        /// <summary>
        /// listCheckedAt spaces out the automatic listing checks; listed is null until the master
        /// list gives an answer.
        /// </summary>
        DateTime listCheckedAt = DateTime.MinValue;
        bool? listed;
        /// <summary>
        /// Set while a listing check is running, so only one runs at a time.
        /// </summary>
        bool checkingList;
        /// <summary>
        /// Text keys of what each list last showed; an empty string forces the next state to
        /// rebuild the list.
        /// </summary>
        string playersSignature = "", rotationSignature = "", linesSignature = "";
        /// <summary>
        /// The map whose picture was last asked for, -1 for none; a late picture for any other map
        /// is dropped.
        /// </summary>
        int pictureMap = -1;

        /// <summary>
        /// Finds every named control, fills the player-count choices, wires the buttons and ends in
        /// ShowSetup, so the view starts on the form with the timer stopped.
        /// </summary>
        public HostView(Launcher launcher, ClanDirectory clans)
        {
            this.launcher = launcher;
            this.clans = clans;
            Root = Xaml.Load<FrameworkElement>("HostView.xaml");
            setup = Xaml.Find<ScrollViewer>(Root, "HostSetup");
            run = Xaml.Find<FrameworkElement>(Root, "HostRun");
            statusLine = Xaml.Find<TextBlock>(Root, "HostStatusLine");
            stopButton = Xaml.Find<Button>(Root, "HostStopButton");
            nameBox = Xaml.Find<TextBox>(Root, "HostNameBox");
            passwordBox = Xaml.Find<TextBox>(Root, "HostPasswordBox");
            playersBox = Xaml.Find<ComboBox>(Root, "HostPlayersBox");
            publicBox = Xaml.Find<CheckBox>(Root, "HostPublicBox");
            routerBox = Xaml.Find<CheckBox>(Root, "HostRouterBox");
            clanAnnounceBox = Xaml.Find<CheckBox>(Root, "HostClanAnnounceBox");
            staffTokenBox = Xaml.Find<TextBox>(Root, "HostStaffTokenBox");
            staffTokenBox.Text = launcher.Settings.SeltavoStaffToken;
            routerText = Xaml.Find<TextBlock>(Root, "HostRouterText");
            portBox = Xaml.Find<TextBox>(Root, "HostPortBox");
            mapsText = Xaml.Find<TextBlock>(Root, "HostMapsText");
            mapChips = Xaml.Find<WrapPanel>(Root, "HostMapChips");
            remoteAddressBox = Xaml.Find<TextBox>(Root, "RemoteAddressBox");
            remotePasswordBox = Xaml.Find<PasswordBox>(Root, "RemotePasswordBox");
            playerList = Xaml.Find<ListBox>(Root, "HostPlayerList");
            noPlayers = Xaml.Find<TextBlock>(Root, "HostNoPlayers");
            playersHead = Xaml.Find<TextBlock>(Root, "HostPlayersHead");
            chatChip = Xaml.Find<RadioButton>(Root, "HostChatChip");
            lineList = Xaml.Find<ListBox>(Root, "HostLineList");
            sayBox = Xaml.Find<TextBox>(Root, "HostSayBox");
            noteText = Xaml.Find<TextBlock>(Root, "HostNoteText");
            startButton = Xaml.Find<Button>(Root, "HostStartButton");
            mapButtons = Xaml.Find<FrameworkElement>(Root, "HostMapButtons");
            mapPicture = Xaml.Find<Border>(Root, "HostMapPicture");
            mapName = Xaml.Find<TextBlock>(Root, "HostMapName");
            mapSub = Xaml.Find<TextBlock>(Root, "HostMapSub");
            listingDot = Xaml.Find<Ellipse>(Root, "HostListingDot");
            listingText = Xaml.Find<TextBlock>(Root, "HostListingText");
            listingHint = Xaml.Find<TextBlock>(Root, "HostListingHint");
            checkButton = Xaml.Find<Button>(Root, "HostCheckButton");
            addressText = Xaml.Find<TextBlock>(Root, "HostAddressText");
            lanText = Xaml.Find<TextBlock>(Root, "HostLanText");
            rotationPanel = Xaml.Find<FrameworkElement>(Root, "HostRotationPanel");
            rotationList = Xaml.Find<ItemsControl>(Root, "HostRotationList");
            panelInfo = Xaml.Find<FrameworkElement>(Root, "HostPanelInfo");
            panelText = Xaml.Find<TextBlock>(Root, "HostPanelText");
            openPanelButton = Xaml.Find<Button>(Root, "HostOpenPanelButton");
            copyPasswordButton = Xaml.Find<Button>(Root, "HostCopyPasswordButton");

            // Steps by 2 below 16 and by 4 from 16 up: from 8 to a maximum of 32 it gives 8, 10,
            // 12, 14, 16, 20, 24, 28 and 32.
            for (int n = ServerSetup.MinPlayers; n <= ServerSetup.MaxPlayers; n += n < 16 ? 2 : 4)
            {
                playersBox.Items.Add(n);
            }

            startButton.Click += (a, b) => StartServer();
            stopButton.Click += (a, b) => StopServer();
            Xaml.Find<Button>(Root, "RemoteButton").Click += (a, b) => ConnectRemote();
            Xaml.Find<Button>(Root, "HostSendButton").Click += (a, b) => Send();
            // Run sends these fields to the panel's Command on a pool thread and shows the first
            // argument as the status when it succeeds.
            Xaml.Find<Button>(Root, "HostNextButton").Click += (a, b) => Run("Next map.", "a", "next");
            Xaml.Find<Button>(Root, "HostRestartButton").Click += (a, b) => Run("Round restarted.", "a", "restart");
            Xaml.Find<Button>(Root, "HostCopyButton").Click += (a, b) => CopyAddress();
            checkButton.Click += (a, b) => CheckListing(true);
            openPanelButton.Click += (a, b) =>
            {
                if (panel != null)
                {
                    // The own server's panel opens on localhost, a remote one on its host;
                    // Process.Start with an http URL opens it in the default browser.
                    Process.Start("http://" + (remote ? panel.Host : "localhost") + ":" + panel.Port.ToString(CultureInfo.InvariantCulture) + "/");
                }
            };
            // Copies only when a password is known; Copy returns false if the clipboard refuses
            // the text.
            copyPasswordButton.Click += (a, b) =>
            {
                if (panelPassword != null && Copy(panelPassword))
                {
                    launcher.Status("Admin panel password copied.");
                }
            };
            sayBox.KeyDown += (sender, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    Send();
                    e.Handled = true;
                }
            };
            // Switching between the chat and console chips redraws the line list.
            chatChip.Checked += (a, b) => ShowLines();
            Xaml.Find<RadioButton>(Root, "HostConsoleChip").Checked += (a, b) => ShowLines();

            // change the answer, redraw - it is only words
            publicBox.Click += (a, b) => ShowWhereFound();
            routerBox.Click += (a, b) =>
            {
                // The router choice is stored at once but takes effect only at the next start or
                // attach.
                launcher.Settings.OpenRouterPort = routerBox.IsChecked == true;
                ShowWhereFound();
            };
            clanAnnounceBox.Click += (a, b) =>
            {
                launcher.Settings.ClanAnnounce = clanAnnounceBox.IsChecked == true;
                launcher.Settings.Save();
            };
            // Saved only when the trimmed text differs. Clearing playersSignature makes the next
            // state rebuild the rows, so the global ban button follows the new token.
            staffTokenBox.LostFocus += (a, b) =>
            {
                string token = staffTokenBox.Text.Trim();
                if (token == launcher.Settings.SeltavoStaffToken)
                {
                    return;
                }
                launcher.Settings.SeltavoStaffToken = token;
                launcher.Settings.Save();
                playersSignature = "";
            };
            portBox.TextChanged += (a, b) => ShowWhereFound();

            // button-level events bubble into the list; one place catches all of them
            playerList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PlayerAction));
            rotationList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RotationAction));

            // two seconds is enough for a list of players
            timer = new DispatcherTimer(DispatcherPriority.Background, Root.Dispatcher) { Interval = TimeSpan.FromSeconds(2) };
            // The timer runs on the view's dispatcher, so Poll and everything it touches run on
            // the UI thread.
            timer.Tick += (a, b) => Poll();

            ShowSetup();
        }

        // ---- a server is running (ours, or one we manage)

        public bool Running
        {
            get
            {
                // True while the view holds a process or a panel; an own server without an admin
                // panel counts through its process alone.
                return panel != null || server != null;
            }
        }

        public void Activate()
        {
            if (Running)
            {
                // Already running: poll at once so the page is current when shown.
                Poll();
                return;
            }

            // the server may still be running behind an earlier launch
            if (launcher.HasGame)
            {
                // A server found running in this folder is attached instead of showing the form.
                Process found = ServerProcess.Find(launcher.GameFolder);

                if (found != null)
                {
                    Attach(found);
                    return;
                }
            }

            ShowSetup();
        }

        // the folder was chosen or changed while nothing is running
        public void GameFolderChanged()
        {
            // While a server runs, the folder change waits; the next ShowSetup picks it up.
            if (!Running)
            {
                ShowSetup();
            }
        }

        // ---- setting up

        void ShowSetup()
        {
            // The timer is stopped first, so no tick polls while the form is showing.
            timer.Stop();
            setup.Visibility = Visibility.Visible;
            run.Visibility = Visibility.Collapsed;
            stopButton.Visibility = Visibility.Collapsed;
            startButton.Visibility = Visibility.Visible;
            mapButtons.Visibility = Visibility.Collapsed;
            rotationPanel.Visibility = Visibility.Collapsed;
            openPanelButton.Visibility = copyPasswordButton.Visibility = Visibility.Collapsed;
            checkButton.Visibility = Visibility.Collapsed;
            statusLine.Text = "";

            string folder = launcher.HasGame ? launcher.GameFolder : null;
            // The form shows the settings saved in the folder, or defaults when no folder is set.
            ServerSettings settings = folder == null ? new ServerSettings() : ServerSetup.Load(folder);
            nameBox.Text = settings.Name;
            passwordBox.Text = settings.Password;
            // Selects the choice nearest the saved count. OrderBy keeps list order on ties, so a
            // saved 18, which lies between 16 and 20, selects 16.
            playersBox.SelectedItem = playersBox.Items.Cast<int>().OrderBy(n => Math.Abs(n - settings.MaxPlayers)).First();
            publicBox.IsChecked = settings.Public;
            routerBox.IsChecked = launcher.Settings.OpenRouterPort;
            clanAnnounceBox.IsChecked = launcher.Settings.ClanAnnounce;
            portBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            BuildMapChips();

            // The panel note appears when the build has no admin panel or no folder is set.
            bool hasPanel = folder != null && ServerSetup.HasPanel(folder);
            panelInfo.Visibility = hasPanel ? Visibility.Collapsed : Visibility.Visible;
            panelText.Text = folder == null ? "Pick the game folder first." : "No admin panel in this Seltavo build (needs 1.0.137). Manage the server in its own window.";
            // Resets the listing and router lines. LookUpPublicAddress returns at once once its
            // first answer has arrived.
            SetListing(Text4(), "Not running", null);
            ShowRouter(null);
            FindCard();
            ShowWhereFound();
            LookUpPublicAddress();
        }

        // The chip list only changes networkconfig.cfg's [Maps] set membership.
        void BuildMapChips()
        {
            mapChips.Children.Clear();
            string folder = launcher.HasGame ? launcher.GameFolder : null;
            if (folder == null)
            {
                mapsText.Text = "Pick the game folder first.";
                ShowPicture(-1, null);
                return;
            }

            ServerConfig config = ServerConfig.Load(folder);
            // Order lists the maps in play order. A missing config gives an empty list, so every
            // chip starts unticked.
            List<int> turn = config == null ? new List<int>() : config.Order;
            List<MissionInfo> multiplayer = Missions.Load(folder).Where(m => m.Multiplayer).OrderBy(m => m.Id).ToList();

            foreach (MissionInfo mission in multiplayer)
            {
                CheckBox chip = new CheckBox
                {
                    Style = Xaml.Style("Chip"),
                    Content = mission.Name,
                    IsChecked = turn.Contains(mission.Id),
                    Tag = mission.Id,
                    Margin = new Thickness(0, 0, 8, 8),
                };
                // The id is read back from Tag. Each click writes the file through SetMap, which
                // then rebuilds every chip.
                chip.Click += (a, b) => SetMap((int)chip.Tag, chip.IsChecked == true);
                mapChips.Children.Add(chip);
            }

            // The first id in Order drives the text, picture, name and subtitle. If no multiplayer
            // mission has that id, the text leaves out "from".
            MissionInfo first = turn.Count == 0 ? null : multiplayer.Find(m => m.Id == turn[0]);
            mapsText.Text = turn.Count == 0 ? "Starts on the first map." : ("Plays these in turn" + (first != null ? ", from " + first.Name : "") + ". Add maps under Mods, Maps.");

            // level art for whichever map will be played first, from its own folder
            if (first != null)
            {
                ShowPicture(first.Id, first.Folder);
            }

            mapName.Text = first == null ? "No map yet" : first.Name;
            mapSub.Text = first == null ? "" : "Map " + first.Id.ToString(CultureInfo.InvariantCulture) + ", the first it plays";
        }

        // ticking a chip updates the server's own networkconfig.cfg
        void SetMap(int map, bool on)
        {
            try
            {
                // The file is read again on each click, so changes made elsewhere are kept.
                ServerConfig config = ServerConfig.Load(launcher.GameFolder);
                if (config == null)
                {
                    // Thrown so that a missing file reports through the same error path as a
                    // failed read.
                    throw new IOException("No networkconfig.cfg yet. Start IGI 2 once.");
                }
                // Unticking the only active map is refused; the rebuild re-ticks the chip from the
                // file.
                if (!on && config.Active.Count == 1 && config.Active.Contains(map))
                {
                    launcher.Status("The server needs at least one map.");
                    BuildMapChips();
                    return;
                }

                config.SetMap(map, on);
                config.Save();
            }
            catch (IOException e)
            {
                launcher.Error("Could not change the maps", e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                launcher.Error("Could not change the maps", e.Message);
            }
            // Rebuilt after both a save and a failure, so the chips always show what the file
            // holds.
            BuildMapChips();
        }

        void ShowWhereFound()
        {
            int port;
            // A running server's own port wins. Otherwise the typed port is used, and anything
            // that is not a plain number from 1 to 65535 shows the default port; NumberStyles.None
            // rejects signs and spaces.
            if (running != null)
            {
                port = running.Port;
            }
            else if (!int.TryParse(portBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
            {
                port = Game.DefaultServerPort;
            }
            string portText = port.ToString(CultureInfo.InvariantCulture);

            if (remote && panel != null)
            {
                // manage mode: the host and port belong to the server we are managing
                addressText.Text = panel.Host;
                lanText.Text = "Admin panel at " + panel.Address;
                noteText.Text = "";
                return;
            }

            // Shows a waiting text while the lookup runs. A finished lookup with no address means
            // no internet connection was found.
            addressText.Text = publicAddress != null ? publicAddress + ":" + portText
                : publicLookedUp ? "No internet connection found" : "Looking up your address...";
            lanText.Text = lanAddress != null ? "On your network: " + lanAddress + ":" + portText : "";

            bool router = routerBox.IsChecked == true;
            // With the router box ticked and port 26001 it reads "Opens UDP port 26001 on your
            // router. If Windows asks about network access, allow it."; while a server runs the
            // note is empty and hidden.
            noteText.Text = running != null ? ""
                : (router ? "Opens UDP port " + portText + " on your router. " : "Internet players need UDP port " + portText + " open on your router" + (lanAddress != null ? " to " + lanAddress : "") + ". ")
                + "If Windows asks about network access, allow it.";
            noteText.Visibility = noteText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Uses the adapter ServerSetup picks for the server and falls back to
        /// ServerSetup.InternetAddress; both may give null.
        /// </summary>
        void FindCard()
        {
            IPAddress chosen;
            ServerSetup.AdapterIndex(out chosen);
            lanAddress = chosen ?? ServerSetup.InternetAddress();
        }

        // slow, and the answer never changes while we run
        void LookUpPublicAddress()
        {
            if (publicLookedUp)
            {
                return;
            }
            // The answer, null or not, is stored on the UI thread and marks the lookup as done, so
            // later calls return at once.
            ThreadPool.QueueUserWorkItem(state =>
            {
                IPAddress found = ServerListing.PublicAddress();
                launcher.OnUi(() =>
                {
                    publicAddress = found;
                    publicLookedUp = true;
                    ShowWhereFound();
                });
            });
        }

        void CopyAddress()
        {
            string text = addressText.Text;
            // Nothing is copied while the text is still a lookup message; in manage mode the panel
            // host is copied.
            if (publicAddress == null && !remote)
            {
                return;
            }
            if (Copy(text))
            {
                launcher.Status("Copied " + text + ".");
            }
        }

        // ---- running, ours or someone else's

        void StartServer()
        {
            // EnsureGameFolder returning false ends the start.
            if (!launcher.EnsureGameFolder())
            {
                return;
            }
            string folder = launcher.GameFolder;

            // Integrity.Last is null before any check, and then no question is asked.
            if (Integrity.Last != null && Integrity.Last.DllModified && !Dialog.Ask(launcher.Owner,
                "Modified Seltavo file",
                "The Seltavo game file looks modified — it is not the official Seltavo build. Players who join could be affected. Start the server anyway?"))
            {
                return;
            }

            int port;
            // Accepts only plain numbers from 1024 to 65535, a narrower range than the display
            // check in ShowWhereFound.
            if (!int.TryParse(portBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1024 || port > 65535)
            {
                launcher.Error("Check the port", "Use a number from 1024 to 65535 (usually 26001).");
                return;
            }

            // A name that cleans to empty falls back to a default, the password is cut to
            // Game.MaxPasswordLength, and with no choice selected the server gets 16 players.
            ServerSettings settings = new ServerSettings
            {
                Name = ServerSetup.CleanName(nameBox.Text).Length == 0 ? "IGI 2 server" : ServerSetup.CleanName(nameBox.Text),
                Password = Game.Clean(passwordBox.Text, Game.MaxPasswordLength),
                Port = port,
                MaxPlayers = playersBox.SelectedItem is int ? (int)playersBox.SelectedItem : 16,
                Public = publicBox.IsChecked == true,
            };

            bool hasPanel = ServerSetup.HasPanel(folder);
            int panelPort = PanelClient.DefaultPort;
            string panelSecret = null;

            // Any failure in the block below returns before the view's state changes, so the form
            // stays as it was.
            Process process;
            try
            {
                // The settings and the chosen adapter are written to the folder before launch. The
                // process is then passed to ServerProcess.Remember for this folder, and Forget
                // undoes that when it stops.
                IPAddress card;
                int adapter = ServerSetup.AdapterIndex(out card);
                ServerSetup.Save(folder, settings, adapter);

                // the panel port and password have to be in seltavo.ini BEFORE the server boots
                if (hasPanel)
                {
                    ServerSetup.PreparePanel(folder, out panelPort, out panelSecret);
                }

                // the clan file has to be in place before the server boots
                clans.WriteGameFile();
                process = ServerProcess.Start(folder, ServerSetup.Arguments(folder, settings));
                ServerProcess.Remember(folder, process);
            }
            catch (IOException e)
            {
                launcher.Error("Could not start the server", e.Message);
                return;
            }
            catch (UnauthorizedAccessException e)
            {
                launcher.Error("Could not start the server", e.Message);
                return;
            }
            catch (Win32Exception e)
            {
                launcher.Error("Could not start the server", System.IO.Path.Combine(folder, "igi2.exe") + "\n\n" + e.Message);
                return;
            }

            // The view switches state only after a successful launch. listed and listCheckedAt are
            // reset so an earlier check does not delay the first one.
            server = process;
            running = settings;
            startedAt = DateTime.Now;
            remote = false;
            if (routerBox.IsChecked == true)
            {
                OpenRouterPort(settings.Port);
            }
            // The panel runs on this PC and is reached over loopback, at the port PreparePanel
            // wrote or at the default.
            panel = hasPanel ? new PanelClient("127.0.0.1", panelPort) : null;
            panelPassword = panelSecret;
            listed = null;
            listCheckedAt = DateTime.MinValue;
            ShowRunning();
            launcher.Status(settings.Name + " is starting.");
        }

        // a Seltavo server left running behind an earlier launch
        void Attach(Process found)
        {
            string folder = launcher.GameFolder;
            server = found;
            // The running settings are taken from the folder's saved settings.
            running = ServerSetup.Load(folder);
            try
            {
                // StartTime throws InvalidOperationException once the process has exited; the
                // uptime then counts from now.
                startedAt = found.StartTime;
            }
            catch (InvalidOperationException)
            {
                startedAt = DateTime.Now;
            }
            remote = false;
            panel = null;
            panelPassword = null;

            if (ServerSetup.HasPanel(folder))
            {
                string inifile = ServerSetup.SeltavoIni(folder);
                IniFile ini = File.Exists(inifile) ? IniFile.Load(inifile) : null;
                int port;
                // A missing ini or an unreadable port falls back to the default panel port; the
                // password stays null when there is no ini.
                if (ini == null || !int.TryParse(ini.Get("AdminPanel", "Port") ?? "", NumberStyles.None, CultureInfo.InvariantCulture, out port))
                {
                    port = PanelClient.DefaultPort;
                }
                panel = new PanelClient("127.0.0.1", port);
                panelPassword = ini == null ? null : ini.Get("AdminPanel", "Password");
            }

            listed = null;
            listCheckedAt = DateTime.MinValue;
            ShowRunning();
            // Called after ShowRunning, whose FindCard sets the LAN address that the router call
            // needs.
            if (launcher.Settings.OpenRouterPort)
            {
                OpenRouterPort(running.Port);
            }
        }

        void ConnectRemote()
        {
            string address = remoteAddressBox.Text.Trim();
            string secret = remotePasswordBox.Password;
            if (address.Length == 0 || secret.Length == 0)
            {
                launcher.Error("Manage a server", "Type the address and the admin panel password.");
                return;
            }
            // Without a colon, the default panel port is appended before parsing.
            if (address.IndexOf(':') < 0)
            {
                address += ":" + PanelClient.DefaultPort.ToString(CultureInfo.InvariantCulture);
            }

            IPEndPoint endpoint = Game.ParseAddress(address);
            // The host is the text before the last colon and is kept as typed; the parsed endpoint
            // supplies only the port and rejects text that ParseAddress cannot read.
            string host = address.Substring(0, address.LastIndexOf(':'));
            if (endpoint == null)
            {
                launcher.Error("Manage a server", "\"" + remoteAddressBox.Text.Trim() + "\" is not an address like 1.2.3.4:26180.");
                return;
            }

            PanelClient client = new PanelClient(host, endpoint.Port);
            launcher.Status("Connecting to " + client.Address + "...");
            // Login runs on a pool thread, and only PanelException is caught. On failure nothing
            // in the view changes.
            ThreadPool.QueueUserWorkItem(state =>
            {
                string problem = null;
                try
                {
                    client.Login(secret);
                }
                catch (PanelException e)
                {
                    problem = e.Message;
                }

                launcher.OnUi(() =>
                {
                    if (problem != null)
                    {
                        launcher.Error("Could not connect to " + client.Address, problem);
                        return;
                    }
                    // Success switches to manage mode and drops any own-process state. The secret
                    // is kept so Poll can log in again.
                    remote = true;
                    server = null;
                    running = null;
                    panel = client;
                    panelPassword = secret;
                    remotePasswordBox.Clear();
                    ShowRunning();
                    launcher.Status("Connected to " + client.Host + ".");
                });
            });
        }

        void ShowRunning()
        {
            // The arrival tracker starts over for the new server.
            arrivals.Reset();
            setup.Visibility = Visibility.Collapsed;
            run.Visibility = Visibility.Visible;
            stopButton.Visibility = Visibility.Visible;
            stopButton.Content = remote ? "Disconnect" : "Stop server";
            startButton.Visibility = Visibility.Collapsed;
            // The map buttons, rotation, panel info and panel buttons all need a panel and are
            // hidden without one.
            mapButtons.Visibility = panel == null ? Visibility.Collapsed : Visibility.Visible;
            rotationPanel.Visibility = panel == null ? Visibility.Collapsed : Visibility.Visible;
            panelInfo.Visibility = panel == null ? Visibility.Collapsed : Visibility.Visible;
            openPanelButton.Visibility = copyPasswordButton.Visibility = panel == null ? Visibility.Collapsed : Visibility.Visible;
            panelText.Text = panel == null ? "" : ("More settings in a browser: http://" + (remote ? panel.Host : "localhost") + ":" + panel.Port.ToString(CultureInfo.InvariantCulture));

            sayBox.Tag = chatChip.IsChecked == true ? "Message to every player" : "Console command, like gotomap(3)";
            // Clearing the signatures and lists forces a full redraw from the first answer, and
            // the console is asked for again from sequence 0.
            playersSignature = rotationSignature = linesSignature = "";
            consoleLines.Clear();
            consoleSeq = 0;
            last = null;
            panelError = null;
            playerList.ItemsSource = null;
            rotationList.ItemsSource = null;
            lineList.ItemsSource = null;

            FindCard();
            noPlayers.Text = panel == null ? "No admin panel: players show in the server's own window." : "Waiting for the server...";
            // The listing line depends on the mode: managed remotely, private, or public and not
            // yet confirmed on the master list.
            if (remote)
            {
                SetListing(Text4(), "Managed from here", "The server runs on another PC.");
            }
            else if (running != null && !running.Public)
            {
                SetListing(Text4(), "Not in the server list", "Players join with the address below.");
            }
            else
            {
                SetListing(Yellow, "Starting...", "Shows in the list after about 30 seconds.");
            }

            ShowWhereFound();
            UpdateStatus();
            // The timer starts before this first Poll, which runs now rather than two seconds
            // later.
            timer.Start();
            Poll();
        }

        void StopServer()
        {
            // In manage mode the logout runs unawaited on a pool thread with the old client, and
            // the view returns to the form at once.
            if (remote)
            {
                PanelClient old = panel;
                ThreadPool.QueueUserWorkItem(state => old.Logout());
                Disconnected("Disconnected from " + old.Host + ".");
                return;
            }

            // The player count comes from the last panel state, so without a panel no question is
            // asked.
            int players = last == null ? 0 : last.Players.Count;
            if (players > 0 && !Dialog.Ask(launcher.Owner, "Stop the server?",
                players + (players == 1 ? " player is on it" : " players are on it") + " and will be dropped."))
            {
                return;
            }

            Process process = server;
            string folder = launcher.GameFolder;
            // The button stays disabled until the stop finishes, and the router port is closed
            // before the process is stopped.
            stopButton.IsEnabled = false;
            launcher.Status(running != null && running.Public ? "Stopping the server (a few seconds)..." : "Stopping the server...");
            CloseRouterPort();
            ThreadPool.QueueUserWorkItem(state =>
            {
                // A null process counts as stopped. A false result from Stop shows the "was ended"
                // message. Forget clears the remembered process for the folder.
                bool stopped = process == null || ServerProcess.Stop(process, 60000);
                if (folder != null)
                {
                    ServerProcess.Forget(folder);
                }
                launcher.OnUi(() =>
                {
                    stopButton.IsEnabled = true;
                    Disconnected(stopped ? "Server stopped." : "The server did not close, so it was ended.");
                });
            });
        }

        /// <summary>
        /// Disposes only the Process object, then clears every running field and reloads the form
        /// through ShowSetup, which stops the timer as well.
        /// </summary>
        void Disconnected(string status)
        {
            timer.Stop();
            if (server != null)
            {
                server.Dispose();
            }
            server = null;
            panel = null;
            panelPassword = null;
            remote = false;
            running = null;
            last = null;
            ShowSetup();
            launcher.Status(status);
        }

        // ---- polling the panel

        void Poll()
        {
            // our own process is the quickest word on whether it is still there
            if (server != null)
            {
                bool exited;
                try
                {
                    exited = server.HasExited;
                }
                catch (InvalidOperationException)
                {
                    // HasExited throws InvalidOperationException when the Process object is tied
                    // to no process; that counts as exited.
                    exited = true;
                }
                if (exited)
                {
                    if (launcher.HasGame)
                    {
                        ServerProcess.Forget(launcher.GameFolder);
                    }
                    CloseRouterPort();
                    Disconnected("The server closed.");
                    return;
                }
            }

            UpdateStatus();
            // Renews the lease once 1200 seconds have passed, well before RouterLeaseSeconds runs
            // out.
            if (routerOpen && (DateTime.Now - routerRenewedAt).TotalSeconds > 1200)
            {
                OpenRouterPort(routerPort);
            }
            // Only a public own server is checked on the master list; CheckListing spaces the
            // checks itself.
            if (!remote && running != null && running.Public)
            {
                CheckListing(false);
            }

            // Without a panel, or with a request still running, this tick sends nothing.
            if (panel == null || polling)
            {
                return;
            }

            polling = true;
            // The panel, password and sequence are copied so the pool thread uses the values of
            // this moment.
            PanelClient client = panel;
            string secret = panelPassword;
            int since = consoleSeq;
            ThreadPool.QueueUserWorkItem(state =>
            {
                PanelState polledState = null;
                List<ConsoleLine> polledLines = null;
                int seq = since;
                string problem = null;

                try
                {
                    // Logs in first with the stored password whenever the client is not logged in.
                    if (!client.LoggedIn)
                    {
                        client.Login(secret);
                    }
                    polledState = client.State();
                    polledLines = client.Console(since, out seq);
                }
                catch (PanelException e)
                {
                    problem = e.Message;
                }

                launcher.OnUi(() =>
                {
                    // polling is cleared before the check below, so an answer for a replaced panel
                    // still frees the next poll.
                    polling = false;
                    // A disconnect or a new connection while the request ran makes the answer
                    // belong to another panel, so it is dropped.
                    if (!ReferenceEquals(client, panel))
                    {
                        return;
                    }

                    panelError = problem;
                    if (polledLines != null)
                    {
                        consoleSeq = seq;
                        foreach (ConsoleLine line in polledLines)
                        {
                            // Kind "e" lines are red, "l" lines use Text3, and every other kind
                            // uses Text2.
                            consoleLines.Add(new HostLineRow
                            {
                                Who = "",
                                Text = line.Text,
                                Fore = line.Kind == "e" ? Red : (line.Kind == "l" ? Xaml.Brush("Text3") : Xaml.Brush("Text2")),
                            });
                        }
                        // Keeps the newest 400 lines: 390 held plus 25 new makes 415, and the
                        // first 15 are removed.
                        if (consoleLines.Count > 400)
                        {
                            consoleLines.RemoveRange(0, consoleLines.Count - 400);
                        }
                    }

                    if (polledState != null)
                    {
                        Show(polledState);
                    }
                    else if (last == null)
                    {
                        // Until a first state arrives, a "No answer" error on the own server shows
                        // as waiting; other errors show as they are.
                        noPlayers.Text = (problem != null && problem.StartsWith("No answer") && !remote) ? "Waiting for the server..." : problem;
                    }

                    UpdateStatus();
                    ShowLines();
                });
            });
        }

        void Show(PanelState state)
        {
            last = state;
            // Arrivals are checked on every state, before the lists are compared.
            AnnounceArrivals(state);

            string folder = launcher.HasGame ? launcher.GameFolder : null;

            // only when something changed
            string playerKey = string.Join("|", state.Players.Select(p =>
                p.Id + "," + p.Name + "," + p.Team + "," + p.Kills + "," + p.Deaths + "," + p.Money + "," + p.Ping + "," + p.Muted + "," + p.Hwid + "," + p.Vpn + "," + p.HwBanned).ToArray());
            // The key holds every field the rows show, so the list is rebuilt only when one of
            // them changes.
            if (playerKey != playersSignature)
            {
                playersSignature = playerKey;
                // The selection is restored by player Id after the rebuild; if that player left,
                // nothing is selected.
                int selected = playerList.SelectedItem is HostPlayerRow row ? row.Id : -1;
                // Id 0 is left out of both the rows and the count. Team 0 and team 1 get their
                // side names, and any other value shows as spectator. "N0" with the invariant
                // culture groups the thousands, so 12500 shows as "$12,500". The global ban button
                // shows only with a saved staff token and a full hardware id from the panel.
                List<HostPlayerRow> rows = state.Players.Where(p => p.Id != 0).Select(p => new HostPlayerRow
                {
                    Id = p.Id,
                    Team = p.Team == 0 ? "IGI" : (p.Team == 1 ? "CONSPIRACY" : "SPECTATOR"),
                    Name = p.Name,
                    Score = p.Kills.ToString(CultureInfo.InvariantCulture) + " / " + p.Deaths.ToString(CultureInfo.InvariantCulture),
                    Money = "$" + p.Money.ToString("N0", CultureInfo.InvariantCulture),
                    Ping = p.Ping.ToString(CultureInfo.InvariantCulture),
                    PingBrush = PlayView.PingBrush(p.Ping),
                    Muted = p.Muted,
                    MutedVisibility = p.Muted ? Visibility.Visible : Visibility.Collapsed,
                    MuteGlyph = p.Muted ? "\uE767" : "\uE74F",
                    MuteTip = p.Muted ? "Unmute" : "Mute",
                    Address = p.Address,
                    HwLabel = p.Vpn ? "VPN" : (p.HwBanned ? "HW-BAN" : ""),
                    HwTip = p.Vpn ? "Address is in a VPN / datacenter range" : (p.HwBanned ? "This hardware is banned" : (p.Hwid.Length > 0 ? "Hardware id " + p.Hwid : "")),
                    HwVisibility = (p.Vpn || p.HwBanned) ? Visibility.Visible : Visibility.Collapsed,
                    BanHwVisibility = p.Hwid.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                    HwFull = p.HwFull,
                    GlobalBanVisibility = launcher.Settings.SeltavoStaffToken.Length > 0 && p.HwFull.Length > 0
                        ? Visibility.Visible : Visibility.Collapsed,
                })
                .ToList();
                playerList.ItemsSource = rows;
                playerList.SelectedItem = rows.Find(r => r.Id == selected);
            }

            int count = state.Players.Count(p => p.Id != 0);
            // The own server's configured maximum wins over the panel's; a maximum of 0 leaves out
            // the " / max" part.
            int max = running != null ? running.MaxPlayers : state.MaxPlayers;
            playersHead.Text = "PLAYERS  " + count.ToString(CultureInfo.InvariantCulture) + (max > 0 ? " / " + max.ToString(CultureInfo.InvariantCulture) : "");
            noPlayers.Text = count == 0 ? "Nobody is playing yet." : "";

            PanelMap current = state.Rotation.Find(m => m.Id == state.Map);
            PanelMap next = state.Rotation.Find(m => m.Id == state.NextMap);
            string currentName = current != null && current.Name.Length > 0 ? current.Name : "Map " + state.Map.ToString(CultureInfo.InvariantCulture);
            // Map 0 shows as loading. A map missing from the rotation falls back to "Map" and its
            // number.
            mapName.Text = state.Map == 0 ? "Loading..." : currentName;
            // The next map appears only when it differs from the current one.
            mapSub.Text = next != null && state.NextMap != state.Map ? "Next: " + next.Name : "";

            // only when the map actually changes
            if (folder != null && state.Map != pictureMap)
            {
                // Forward slashes in the panel's folder become backslashes for the file lookup;
                // without a folder, ShowPicture searches the local missions.
                ShowPicture(state.Map, current != null && current.Folder.Length > 0 ? current.Folder.Replace('/', '\\') : null);
            }

            // Rebuilt only when ids, active flags or the current map change.
            string rotationKey = string.Join("|", state.Rotation.Select(m =>
                m.Id + "," + m.Active + "," + (m.Id == state.Map)).ToArray());
            if (rotationKey != rotationSignature)
            {
                rotationSignature = rotationKey;
                rotationList.ItemsSource = state.Rotation.Select(m => new HostMapRow
                {
                    Id = m.Id,
                    Name = m.Name.Length > 0 ? m.Name : "Map " + m.Id.ToString(CultureInfo.InvariantCulture),
                    Active = m.Active,
                    PlayVisibility = m.Id == state.Map ? Visibility.Collapsed : Visibility.Visible,
                    Fore = m.Id == state.Map ? Xaml.Brush("Text1") : Xaml.Brush("Text2"),
                })
                .ToList();
            }
        }

        // what arrived from the world or console, or what the box just said
        void ShowLines()
        {
            bool chat = chatChip.IsChecked == true;
            // The box's Tag holds the hint text for the chosen mode.
            sayBox.Tag = chat ? "Message to every player" : "Console command, like gotomap(3)";

            List<HostLineRow> shown;
            if (chat)
            {
                // Chat comes whole from the last state; a negative team marks a server message.
                shown = last == null ? new List<HostLineRow>() : last.Chat.Select(c => new HostLineRow
                {
                    Who = c.Team < 0 ? "Server:" : (c.Team == 0 ? "[IGI] " : c.Team == 1 ? "[Conspiracy] " : "") + c.Name + ":",
                    Text = c.Text,
                    Fore = c.Team < 0 ? Xaml.Brush("Text3") : Xaml.Brush("Text2"),
                })
                .ToList();
            }
            else
            {
                // A copy, so lines added later do not change the list already bound.
                shown = new List<HostLineRow>(consoleLines);
            }

            // The key is the mode, the count and the last line's text, such as "k400|> status";
            // once the console is full at 400 lines, the last text still changes.
            string key = (chat ? "c" : "k") + shown.Count + "|" + (shown.Count > 0 ? shown[shown.Count - 1].Text : "");
            if (key == linesSignature)
            {
                return;
            }
            linesSignature = key;
            lineList.ItemsSource = shown;
            if (shown.Count > 0)
            {
                // Scrolls to the newest line after each change.
                lineList.ScrollIntoView(shown[shown.Count - 1]);
            }
        }

        void UpdateStatus()
        {
            if (!Running)
            {
                return;
            }
            // A remote server's uptime comes from the seconds the panel reports, the own server's
            // from startedAt. A panel error for the own server shows only once a state has
            // arrived; before that, the line says the server keeps running without the launcher.
            string uptime = Uptime(DateTime.Now - startedAt);
            if (remote)
            {
                statusLine.Text = "Managing the server at " + panel.Address
                    + (last != null ? ", up " + Uptime(TimeSpan.FromSeconds(last.Uptime)) : "")
                    + (panelError != null ? ". " + panelError : "");
            }
            else if (running != null)
            {
                statusLine.Text = running.Name + (running.Password.Length > 0 ? ", with a password" : "")
                    + ", up " + uptime
                    + (panelError != null && last != null ? ". " + panelError : ". Keeps running if the launcher closes.");
            }
        }

        /// <summary>
        /// Minutes and hours are truncated: 45 seconds gives "a few seconds", 59 minutes 50 seconds
        /// gives "59 min", and 2 hours 5 minutes gives "2 h 5 min".
        /// </summary>
        static string Uptime(TimeSpan time)
        {
            if (time.TotalMinutes < 1)
            {
                return "a few seconds";
            }
            if (time.TotalHours < 1)
            {
                return ((int)time.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min";
            }
            return ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + " h "
                + time.Minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        // the level's own wide loading shot
        void ShowPicture(int map, string folder)
        {
            // pictureMap is set before the load, so a result for an older map is dropped when it
            // arrives. A map of -1, or no game, shows the plain Raised brush.
            pictureMap = map;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            if (game == null || map < 0)
            {
                mapPicture.Background = Xaml.Brush("Raised");
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                BitmapSource picture = folder != null ? MapArt.LoadMission(game, map, folder, 700) : null;

                // a rotation the panel did not send folders for still has files to look into
                if (picture == null)
                {
                    MissionInfo mission = Missions.Load(game).Find(m => m.Multiplayer && m.Id == map);
                    if (mission != null)
                    {
                        picture = MapArt.LoadMission(game, mission.Id, mission.Folder, 700);
                    }
                }

                launcher.OnUi(() =>
                {
                    if (pictureMap != map)
                    {
                        return;
                    }
                    // The viewbox keeps the image from 34% down, and UniformToFill fills the
                    // border while keeping the aspect ratio.
                    mapPicture.Background = picture == null ? Xaml.Brush("Raised") : (Brush)new ImageBrush(picture)
                    {
                        Stretch = Stretch.UniformToFill,
                        Viewbox = new Rect(0, 0.34, 1, 0.66),
                        ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    };
                });
            });
        }

        // one chat line per player who came off the clan list, while clan mode is on
        void AnnounceArrivals(PanelState state)
        {
            // Null when no clan of the user's own is set.
            ClanInfo theirs = clans.Mine == null ? null : clans.Mine.Clan;
            IEnumerable<string> players = state.Players.Where(p => p.Id != 0).Select(p => p.Name);
            // Update runs before the setting check, so the tracker sees every state even while
            // announcing is off. Each returned name is sent as a say command with no status
            // message.
            List<string> names = arrivals.Update(theirs, players, DateTime.Now);
            if (!launcher.Settings.ClanAnnounce)
            {
                return;
            }
            foreach (string name in names)
            {
                Run(null, "a", "say", "text", name);
            }
        }

        void Send()
        {
            string text = sayBox.Text.Trim();
            // Empty text or no panel does nothing and leaves the box as it is.
            if (text.Length == 0 || panel == null)
            {
                return;
            }
            sayBox.Clear();

            if (chatChip.IsChecked == true)
            {
                Run("Said to every player.", "a", "say", "text", text);
            }
            else
            {
                // A console command is echoed locally with "> " before it is sent; its output
                // comes back with a later console poll.
                consoleLines.Add(new HostLineRow { Who = "", Text = "> " + text, Fore = Xaml.Brush("Text1") });
                ShowLines();
                Run(null, "a", "console", "text", text);
            }
        }

        void Run(string done, params string[] fields)
        {
            // The panel is copied so a disconnect during the request cannot change the client
            // used; without a panel nothing is sent.
            PanelClient client = panel;
            if (client == null)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                string error = null;
                try
                {
                    client.Command(fields);
                }
                catch (PanelException e)
                {
                    error = e.Message;
                }

                launcher.OnUi(() =>
                {
                    if (error != null)
                    {
                        // A failed command shows an error; on success a null done shows nothing.
                        launcher.Error("The server did not take it", error);
                    }
                    else if (done != null)
                    {
                        launcher.Status(done);
                    }

                    // ask again shortly so the result shows
                    DispatcherTimer soon = new DispatcherTimer(DispatcherPriority.Background, Root.Dispatcher) { Interval = TimeSpan.FromMilliseconds(600) };
                    // The one-shot timer stops itself on its first tick, 600 ms later, and polls
                    // so the result shows before the next regular tick.
                    soon.Tick += (e, b) => { soon.Stop(); Poll(); };
                    soon.Start();
                });
            });
        }

        // ---- the actions: every row carries its own answer

        void PlayerAction(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            HostPlayerRow row = button == null ? null : button.DataContext as HostPlayerRow;
            // Only buttons inside a player row with a string Tag act; the Tag names the action.
            if (row == null || !(button.Tag is string))
            {
                return;
            }
            string id = row.Id.ToString(CultureInfo.InvariantCulture);

            switch ((string)button.Tag)
            {
                case "mute":
                    // Mute flips the row's state: a muted player is sent "0" and any other player
                    // "1".
                    Run(row.Name + (row.Muted ? " can talk again." : " is muted."), "a", "mute", "id", id, "v", row.Muted ? "0" : "1");
                    break;
                case "kick":
                    Run(row.Name + " is kicked.", "a", "kick", "id", id);
                    break;
                case "ban":
                    if (Dialog.Ask(launcher.Owner, "Ban " + row.Name + "?", "Kicked and blocked from " + (row.Address.Length > 0 ? row.Address : "their address") + ". Lift bans in the browser admin panel."))
                    {
                        // Both ban kinds ask for confirmation first and send "0" for min.
                        Run(row.Name + " is banned.", "a", "ban", "id", id, "min", "0", "reason", "banned by the admin");
                    }
                    break;
                case "hwban":
                    if (Dialog.Ask(launcher.Owner, "Hardware-ban " + row.Name + "?", "Blocks this PC even after an IP change or a new VPN. A modified game can still dodge it. Lift hardware bans in the browser admin panel."))
                    {
                        Run(row.Name + "'s hardware is banned.", "a", "hwban", "id", id, "min", "0", "reason", "hardware ban");
                    }
                    break;
                case "hwbanglobal":
                    GlobalBan(row);
                    break;
            }
            // Handled is set for every tagged row button, whether its tag is known or not.
            e.Handled = true;
        }

        // Seltavo-wide: adds the hardware to the Seltavo global list
        void GlobalBan(HostPlayerRow row)
        {
            string token = launcher.Settings.SeltavoStaffToken;
            // Needs both a saved token and a full hardware id, the same conditions under which the
            // button is shown.
            if (string.IsNullOrEmpty(token) || row.HwFull.Length == 0)
            {
                return;
            }
            if (!Dialog.Ask(launcher.Owner, "Ban " + row.Name + " on all Seltavo servers?",
                "Adds this player's hardware to the Seltavo global list, so every Seltavo server refuses it. A modified game can still dodge it. Seltavo staff only."))
            {
                return;
            }

            string hash = row.HwFull;
            string name = row.Name;
            launcher.Status("Sending the Seltavo-wide ban...");
            ThreadPool.QueueUserWorkItem(state =>
            {
                // The call returns null on success or an error text, and the status goes back
                // through Root.Dispatcher.
                string error = SeltavoBans.Add(token, hash, "hardware ban (" + name + ")");
                Root.Dispatcher.BeginInvoke((Action)(() =>
                    launcher.Status(error == null
                        ? name + " is banned on all Seltavo servers."
                        : "Seltavo ban failed: " + error)));
            });
        }

        void RotationAction(object sender, RoutedEventArgs e)
        {
            FrameworkElement source = e.OriginalSource as FrameworkElement;
            HostMapRow row = source == null ? null : source.DataContext as HostMapRow;
            if (row == null)
            {
                return;
            }
            string id = row.Id.ToString(CultureInfo.InvariantCulture);

            // A CheckBox in a row toggles the map's place in the rotation; a Button plays the map.
            CheckBox box = source as CheckBox;
            if (box != null)
            {
                bool on = box.IsChecked == true;
                // Unticking the last active map is refused and the box is ticked again; with no
                // state received yet, this check is skipped.
                if (!on && last != null && last.Rotation.Count(m => m.Active) <= 1)
                {
                    box.IsChecked = true;
                    launcher.Status("The rotation needs at least one map.");
                    return;
                }
                Run(on ? row.Name + " is in the rotation." : row.Name + " is out of the rotation.", "a", "rot", "v", id, "on", on ? "1" : "0");
            }
            else if (source is Button)
            {
                Run("Changing the map to " + row.Name + ".", "a", "map", "v", id);
            }
            e.Handled = true;
        }

        // ---- the server list

        void CheckListing(bool now)
        {
            // Runs only for a public own server, and only when no other check is running.
            if (checkingList || remote || running == null || !running.Public)
            {
                return;
            }
            if (!now)
            {
                TimeSpan waited = DateTime.Now - listCheckedAt;
                // Automatic checks wait until 25 seconds after the start, then run at least 30
                // seconds apart, or 120 seconds once listed. A click, with now set to true, skips
                // all timing.
                if ((DateTime.Now - startedAt).TotalSeconds < 25 || waited.TotalSeconds < (listed == true ? 120 : 30))
                {
                    return;
                }
            }

            // The flag and the hidden button block overlapping checks until the answer returns.
            checkingList = true;
            checkButton.Visibility = Visibility.Collapsed;
            string folder = launcher.GameFolder;
            int port = running.Port;

            ThreadPool.QueueUserWorkItem(state =>
            {
                // the public address may not be known yet
                IPAddress outside = publicAddress ?? ServerListing.PublicAddress();
                // Without a public address, found stays null, which is the "could not ask" case
                // below.
                bool? found = outside == null ? (bool?)null : ServerListing.OnMaster(folder, new IPEndPoint(outside, port));
                launcher.OnUi(() =>
                {
                    checkingList = false;
                    // The check time and any address found are kept even when the server stopped
                    // meanwhile.
                    listCheckedAt = DateTime.Now;
                    if (outside != null)
                    {
                        publicAddress = outside;
                    }
                    // A server that stopped, or a switch to manage mode during the check, makes
                    // the answer moot.
                    if (!Running || remote || running == null)
                    {
                        return;
                    }

                    listed = found;
                    ShowWhereFound();
                    string portText = port.ToString(CultureInfo.InvariantCulture);

                    if (found == true)
                    {
                        // Listed: the hint depends on whether the router port was opened here.
                        SetListing(Green, "In the server list",
                            routerOpen ? "Players find it under Servers as " + running.Name + "." : "Players can join only if UDP port " + portText + " is open on your router" + (lanAddress != null ? " to " + lanAddress : "") + ".");
                    }
                    else if (found == false)
                    {
                        // give it a minute after starting before calling this a problem
                        bool settled = (DateTime.Now - startedAt).TotalSeconds >= 90;
                        SetListing(settled ? Red : Yellow, settled ? "Not in the list" : "Not in the list yet",
                            settled ? "Unreachable. Open UDP port " + portText + " on your router" + (lanAddress != null ? " to " + lanAddress : "") + " and allow IGI 2 in Windows Firewall." : "Can take up to a minute.");
                    }
                    else
                    {
                        SetListing(Text4(), "Could not ask the list", "No answer from the master server. Trying again soon.");
                    }
                    // The check button comes back for every answer except listed.
                    checkButton.Visibility = found == true ? Visibility.Collapsed : Visibility.Visible;
                });
            });
        }

        // ---- the router door

        void OpenRouterPort(int port)
        {
            // Without a LAN address there is nothing to forward the port to.
            IPAddress inside = lanAddress;
            if (inside == null)
            {
                ShowRouter("Router: none found, no port opened.");
                return;
            }

            // A gateway found earlier is reused, so renewals skip discovery; the opening note
            // appears only when no port is open yet.
            UpnpGateway known = gateway;
            if (!routerOpen)
            {
                ShowRouter("Router: opening UDP port " + port.ToString(CultureInfo.InvariantCulture) + "...");
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                string note;
                bool open = false;
                IPAddress outside = null;
                UpnpGateway found = known;

                try
                {
                    if (found == null)
                    {
                        // Discovery goes through the LAN address, with 3000 passed as the wait.
                        found = UpnpGateway.Find(inside, 3000);
                    }
                    if (found == null)
                    {
                        note = "Router: no UPnP answer. Open UDP port " + port.ToString(CultureInfo.InvariantCulture) + " to " + inside + " in its settings, or turn on UPnP.";
                    }
                    else
                    {
                        // Asks for a lease of RouterLeaseSeconds; the renewal in Poll calls this
                        // method again.
                        found.Open(port, inside, RouterLeaseSeconds);
                        open = true;

                        // some providers treat their whole customer network as one address,
                        // which a router's UPnP forwarding cannot get past
                        try
                        {
                            outside = found.ExternalAddress();
                        }
                        catch (UpnpException)
                        {
                        }

                        note = "Router: UDP port " + port.ToString(CultureInfo.InvariantCulture) + " open to " + inside
                            + (found.Model.Length > 0 ? " (" + found.Model + ")" : "") + ".";
                        // An external address that IsPrivate flags adds the note about the shared
                        // provider address.
                        if (outside != null && IsPrivate(outside))
                        {
                            note += " But your provider shares the router's address (" + outside + "), so internet players cannot reach it.";
                        }
                    }
                }
                catch (UpnpException e)
                {
                    note = "Router: could not open UDP port " + port.ToString(CultureInfo.InvariantCulture) + ": " + e.Message + " Open it to " + inside + " in its settings.";
                }
                catch (SocketException e)
                {
                    note = "Router: could not ask it (" + e.Message + ").";
                }

                launcher.OnUi(() =>
                {
                    if (!Running || remote)
                    {
                        // the server stopped while the lease was being asked for
                        if (open && found != null)
                        {
                            ThreadPool.QueueUserWorkItem(x => TryClose(found, port));
                        }
                        return;
                    }

                    // The gateway, port and open state are kept for renewal and CloseRouterPort;
                    // routerRenewedAt moves only after a successful open.
                    gateway = found;
                    routerPort = port;
                    routerOpen = open;
                    if (open)
                    {
                        routerRenewedAt = DateTime.Now;
                    }
                    ShowRouter(note);
                });
            });
        }

        void CloseRouterPort()
        {
            // Nothing to close when no port was opened or no gateway was found.
            if (!routerOpen || gateway == null)
            {
                return;
            }
            UpnpGateway old = gateway;
            int port = routerPort;
            // Cleared at once so Poll stops renewing; the close itself runs on the pool.
            routerOpen = false;
            ThreadPool.QueueUserWorkItem(x => TryClose(old, port));
        }

        static void TryClose(UpnpGateway router, int port)
        {
            try
            {
                router.Close(port);
            }
            catch (UpnpException)
            {
                // a lease that runs out closes itself in an hour anyway
            }
            catch (SocketException)
            {
                // a router that no longer answers; a throw on this pool thread would end the launcher
            }
        }

        // 10/8, 172.16/12, 192.168/16 and the shared 100.64/10 are what a NAT box hands out;
        // anything else is the sort of address that really is on the internet
        static bool IsPrivate(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return bytes[0] == 10
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] < 32)
                || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] < 128);
        }

        /// <summary>
        /// Null or empty text hides the router line.
        /// </summary>
        void ShowRouter(string text)
        {
            routerText.Text = text ?? "";
            routerText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A null or empty hint hides the hint line.
        /// </summary>
        void SetListing(Brush dot, string text, string hint)
        {
            listingDot.Fill = dot;
            listingText.Text = text;
            listingHint.Text = hint ?? "";
            listingHint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when the clipboard cannot be opened; that
        /// becomes false, and the caller shows no status.
        /// </summary>
        static bool Copy(string text)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException)
            {
                return false;
            }
        }

        static Brush Text4()
        {
            return Xaml.Brush("Text4");
        }

        // a frozen brush can be shared between the rows and the server-list marker
        static Brush Frozen(Color colour)
        {
            SolidColorBrush brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }
    }
}
