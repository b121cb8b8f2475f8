/*
 * Runs the Play page: it loads the page from XAML and wires its controls. It gathers servers from
 * a master-server query plus the saved favourites, and shows them as filtered, sorted rows with a
 * detail panel for the selected one. RefreshServers snapshots settings on the UI thread and starts
 * RefreshWorker on its own thread, and every answer comes back through launcher.OnUi into the
 * servers list. ShowServers then rebuilds the rows through Row, which starts country and
 * map-picture lookups that patch rows when they finish. The address box is the shared input for
 * favourites, saved passwords, invite links and Join. The caches are only read and written on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JalsaNex {
// The Play page asking the backend (the master server and then the servers themselves) out
// loud, so every answer shows up on its row the instant it comes back.
internal sealed class PlayView {
    /// <summary>
    /// Full width of a row's player bar; FillWidth scales it by NumPlayers / MaxPlayers, so 8 of 16
    /// players gives 32 and an overfull server is capped at 64.
    /// </summary>
    private const double BarWidth = 64;
    public readonly FrameworkElement Root;
    private readonly Launcher launcher;
    private readonly Func<string> playerName;
    private readonly Func<bool> windowed;
    private readonly ListBox serverList;
    private readonly TextBox searchBox, addressBox;
    private readonly PasswordBox passwordBox;
    private readonly CheckBox rememberPasswordBox;
    private readonly CheckBox hideEmptyBox, favouritesBox;
    private readonly Button refreshButton, favouriteButton;
    private readonly TextBlock favouriteGlyph;
    private readonly System.Windows.Controls.Primitives.Popup addServerPopup;
    private readonly TextBox addServerBox;
    private readonly TextBlock countText, emptyText;
    private readonly FrameworkElement noSelection;
    private readonly ScrollViewer details;
    private readonly DispatcherTimer refreshTimer;
    /// <summary>
    /// Every known server, kept to one entry per QueryAddress by AddServer and the background swap;
    /// rows holds only the filtered, sorted part of it.
    /// </summary>
    private readonly List<ServerInfo> servers = new List<ServerInfo>();
    private readonly System.Collections.ObjectModel.ObservableCollection<ServerRow> rows =
        new System.Collections.ObjectModel.ObservableCollection<ServerRow>();
    /// <summary>
    /// Small map pictures keyed by MapArt.Key; a null value means the picture is still loading or
    /// none could be loaded.
    /// </summary>
    private readonly Dictionary<string, Brush> thumbnails = new Dictionary<string, Brush>();
    /// <summary>
    /// Large map pictures for the detail panel, keyed the same way as thumbnails.
    /// </summary>
    private readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
    /// <summary>
    /// IP text to country code; an empty code is stored when the lookup found none, so the address
    /// is not asked again.
    /// </summary>
    private readonly Dictionary<string, string> countries = new Dictionary<string, string>();
    /// <summary>
    /// Country code to flag brush; a code with no entry shows no flag.
    /// </summary>
    private readonly Dictionary<string, Brush> flags = new Dictionary<string, Brush>();
    /// <summary>
    /// IP texts already sent for a country lookup; nothing in this class removes entries, so each
    /// address is looked up once.
    /// </summary>
    private readonly HashSet<string> asking = new HashSet<string>();
    private readonly Border mapPicture;
    private readonly Brush noPicture;
    /// <summary>
    /// refreshing keeps a second refresh from starting while one runs; rebuildingRows mutes
    /// SelectionChanged while ShowServers refills the rows.
    /// </summary>
    private bool refreshing, rebuildingRows;
    private ClanDirectory clans;
    /// <summary>
    /// Key of the server whose saved password was last put in the password box; ShowSavedPassword
    /// compares against it so that typing within the same server's address does not overwrite a
    /// typed password.
    /// </summary>
    private string passwordAddress = "";

    public PlayView(Launcher launcher, Func<string> playerName, Func<bool> windowed) {
        this.launcher = launcher; this.playerName = playerName; this.windowed = windowed;
        Root = Xaml.Load<FrameworkElement>("PlayView.xaml");
        serverList = Xaml.Find<ListBox>(Root, "ServerList");
        searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
        addressBox = Xaml.Find<TextBox>(Root, "AddressBox");
        passwordBox = Xaml.Find<PasswordBox>(Root, "PasswordBox");
        rememberPasswordBox = Xaml.Find<CheckBox>(Root, "RememberPasswordBox");
        hideEmptyBox = Xaml.Find<CheckBox>(Root, "HideEmptyBox");
        favouritesBox = Xaml.Find<CheckBox>(Root, "FavouritesBox");
        refreshButton = Xaml.Find<Button>(Root, "RefreshButton");
        favouriteButton = Xaml.Find<Button>(Root, "FavouriteButton");
        favouriteGlyph = Xaml.Find<TextBlock>(Root, "FavouriteGlyph");
        addServerPopup = Xaml.Find<System.Windows.Controls.Primitives.Popup>(Root, "AddServerPopup");
        addServerBox = Xaml.Find<TextBox>(Root, "AddServerBox");
        countText = Xaml.Find<TextBlock>(Root, "CountText");
        emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
        noSelection = Xaml.Find<FrameworkElement>(Root, "NoSelection");
        details = Xaml.Find<ScrollViewer>(Root, "Details");
        mapPicture = Xaml.Find<Border>(Root, "MapPicture");
        noPicture = Fill(Xaml.Picture("header.jpg"), false);
        // The list binds to the observable rows, so adding or clearing rows updates the list
        // without more calls.
        serverList.ItemsSource = rows;
        serverList.SelectionChanged += delegate {
            if (!rebuildingRows) ShowSelected();
        };
        serverList.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e) {
            if (Selected() != null) Join();
        };
        searchBox.TextChanged += delegate { ShowServers(); };
        // Setting IsChecked from code does not raise Click, so loading these settings triggers no
        // redraw.
        hideEmptyBox.IsChecked = launcher.Settings.HideEmpty;
        favouritesBox.IsChecked = launcher.Settings.FavouritesOnly;
        hideEmptyBox.Click += delegate { ShowServers(); };
        favouritesBox.Click += delegate { ShowServers(); };
        // The text is set before TextChanged is hooked up, which is why the end of the constructor
        // calls UpdateFavouriteButton and ShowSavedPassword itself.
        addressBox.Text = launcher.Settings.Address;
        addressBox.TextChanged += delegate {
            UpdateFavouriteButton();
            ShowSavedPassword(addressBox.Text);
        };
        rememberPasswordBox.Click += delegate { RememberPasswordChanged(); };
        refreshButton.Click += delegate { RefreshServers(); };
        // A background refresh every 15 seconds. The tick is skipped while the page is hidden, the
        // window is minimized or the add-server popup is open.
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        refreshTimer.Tick += delegate {
            if (Root.IsVisible && launcher.Owner.WindowState != WindowState.Minimized &&
                !addServerPopup.IsOpen) RefreshServers(true);
        };
        // The timer only runs while the page is loaded in the visual tree.
        Root.Loaded += delegate { refreshTimer.Start(); };
        Root.Unloaded += delegate { refreshTimer.Stop(); };
        favouriteButton.Click += delegate { ToggleFavourite(); };
        Xaml.Find<Button>(Root, "AddServerButton").Click += delegate {
            addServerBox.Text = "";
            addServerPopup.IsOpen = true;
        };
        addServerPopup.Opened += delegate { addServerBox.Focus(); };
        Xaml.Find<Button>(Root, "AddServerConfirm").Click += delegate {
            AddCustomServer(addServerBox.Text);
        };
        // Return submits the typed address and Escape closes the popup; marking the key handled
        // stops the TextBox from processing it further.
        addServerBox.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) { AddCustomServer(addServerBox.Text); e.Handled = true; return; }
            if (e.Key == Key.Escape) { addServerPopup.IsOpen = false; e.Handled = true; }
        };
        // Text that Game.ParseAddress cannot read copies nothing and shows no status.
        Xaml.Find<Button>(Root, "CopyButton").Click += delegate {
            IPEndPoint endpoint = Game.ParseAddress(addressBox.Text);
            if (endpoint != null) {
                Clipboard.SetText(Links.Invite(Format(endpoint)));
                launcher.Status("Invite link for " + Format(endpoint) + " copied.");
            }
        };
        Xaml.Find<Button>(Root, "JoinButton").Click += delegate { Join(); };
        // The clan's Discord link travels in the button's Tag, which ShowClan fills for the
        // selected server.
        Xaml.Find<Button>(Root, "DetailClanDiscord").Click += delegate(object sender, RoutedEventArgs e) {
            Clans.OpenDiscord(((Button)sender).Tag as string);
        };
        UpdateFavouriteButton();
        ShowSavedPassword(addressBox.Text);
    }

    /// <summary>
    /// Subscribing ShowServers means that every change in the clan directory redraws the rows with
    /// fresh clan logos and tags.
    /// </summary>
    public void SetClans(ClanDirectory directory) {
        clans = directory;
        clans.Changed += ShowServers;
    }

    public void Search(string text) { searchBox.Text = text; }

    public void JoinAddress(string address) {
        serverList.SelectedItem = null;
        addressBox.Text = address;
        Join();
    }

    /// <summary>
    /// Selects the row for this server by QueryAddress. When filters hide that row, the selection
    /// is cleared and the server's address is typed into the box instead, using JoinAddress when
    /// there is one.
    /// </summary>
    public void Pick(ServerInfo info) {
        foreach (ServerRow row in rows)
            if (row.Info.QueryAddress.Equals(info.QueryAddress)) {
                serverList.SelectedItem = row;
                serverList.ScrollIntoView(row);
                return;
            }
        serverList.SelectedItem = null;
        addressBox.Text = Format(info.JoinAddress ?? info.QueryAddress);
    }

    /// <summary>
    /// Copies the page state into launcher.Settings; it does not call Settings.Save itself.
    /// </summary>
    public void SaveSettings() {
        launcher.Settings.Address = addressBox.Text.Trim();
        launcher.Settings.HideEmpty = hideEmptyBox.IsChecked == true;
        launcher.Settings.FavouritesOnly = favouritesBox.IsChecked == true;
    }

    public event Action ServersChanged;
    /// <summary>
    /// Callers get a copy, so they cannot change the list that the rows are built from.
    /// </summary>
    public List<ServerInfo> Servers { get { return new List<ServerInfo>(servers); } }
    public bool Refreshing { get { return refreshing; } }

    public void RefreshServers() { RefreshServers(false); }

    /// <summary>
    /// Returns at once while a refresh runs. Restarting an enabled timer pushes the next background
    /// tick a full 15 seconds past this refresh.
    /// </summary>
    private void RefreshServers(bool background) {
        if (refreshing) return;
        if (refreshTimer.IsEnabled) { refreshTimer.Stop(); refreshTimer.Start(); }
        refreshing = true;
        refreshButton.IsEnabled = false;
        // Only a manual refresh clears the caches and the list; a background refresh keeps the
        // current rows until its whole answer is ready.
        if (!background) {
            // A manual refresh starts the list fresh, so each answer can show up as it arrives.
            servers.Clear();
            thumbnails.Clear();
            pictures.Clear();
            ShowServers();
            if (ServersChanged != null) ServersChanged();
        }
        string host;
        int port;
        // The master server's host and port are chosen from the game folder when a game is
        // installed, or without one otherwise.
        Game.MasterServer(launcher.HasGame ? launcher.GameFolder : null, out host, out port);
        // Favourites are parsed here on the UI thread, and only this list is handed to the worker;
        // keys that are not IP:port are dropped.
        List<IPEndPoint> favourites = new List<IPEndPoint>();
        foreach (string key in launcher.Settings.Favourites) {
            IPEndPoint favourite = ParseIp(key);
            if (favourite != null) favourites.Add(favourite);
        }
        if (!background) {
            emptyText.Text = "Getting the server list from " + host + "...";
            launcher.Status("Getting the server list from " + host + "...");
        }
        new Thread(delegate() { RefreshWorker(host, port, favourites, background); }) {
            IsBackground = true
        }.Start();
    }

    /// <summary>
    /// Runs on a background thread, and all UI work goes through launcher.OnUi. In manual mode each
    /// answer is posted on its own as it arrives; in background mode answers collect in snapshot
    /// and are applied together at the end.
    /// </summary>
    private void RefreshWorker(string host, int port, List<IPEndPoint> favourites, bool background) {
        List<ServerInfo> snapshot = new List<ServerInfo>();
        Action<ServerInfo> received = delegate(ServerInfo info) {
            if (background) snapshot.Add(info);
            else launcher.OnUi(delegate { AddServer(info); });
        };
        List<IPEndPoint> listed = new List<IPEndPoint>();
        string masterError = null;
        // The master gets 5000 ms. On failure the list stays empty and only the error message is
        // kept, so the favourites are still asked.
        try { listed = GameSpy.RequestServerList(host, port, 5000); }
        catch (Exception error) { masterError = error.Message; }
        // Counted before the favourites are appended, for the status line.
        int fromMaster = listed.Count;
        foreach (IPEndPoint favourite in favourites)
            if (!listed.Contains(favourite)) listed.Add(favourite);
        // A server listed by its outside address, behind this same router, cannot be asked through
        // the router (routers do not loop back): ask it by the inside address the launcher registered.
        IPAddress ourPublic = listed.Count > 0 ? ServerListing.CachedPublicAddress() : null;
        // The public address is only fetched when there is something to ask.
        IPAddress ourInternet = ServerSetup.InternetAddress();
        // Maps each swapped-in inside address back to the outside address the master or favourites
        // listed.
        Dictionary<IPEndPoint, IPEndPoint> insideOf = new Dictionary<IPEndPoint, IPEndPoint>();
        for (int i = 0; i < listed.Count; i++) {
            IPEndPoint inside = ServerListing.Reachable(listed[i], ourPublic, ourInternet);
            // Reachable returns either the endpoint it was given or an inside one; only a
            // different object counts as a swap.
            if (inside != listed[i]) { insideOf[inside] = listed[i]; listed[i] = inside; }
        }
        HashSet<IPEndPoint> answered = new HashSet<IPEndPoint>();
        int replies = 0;
        if (listed.Count > 0) {
            if (!background) launcher.OnUi(delegate {
                launcher.Status("Asking " + listed.Count + " servers...");
            });
            // Each server gets 2000 ms. Both the inside and the outside address are marked
            // answered, so a favourite listed by its outside address is not also added as a
            // no-answer entry.
            GameSpy.QueryServers(listed, 2000, delegate(ServerInfo info) {
                answered.Add(info.QueryAddress);
                replies++;
                IPEndPoint outside;
                if (insideOf.TryGetValue(info.QueryAddress, out outside)) {
                    info.ListedAddress = outside;
                    answered.Add(outside);
                }
                received(info);
            });
        }
        // Favourites that never answered, and custom servers no master knows about, still show up.
        foreach (IPEndPoint favourite in favourites)
            if (!answered.Contains(favourite)) {
                received(ServerInfo.NoAnswer(favourite));
            }
        // With 10 servers from the master, 2 more favourites and 9 replies, this reads "9 of 12
        // servers answered (10 from host)".
        string result;
        if (masterError != null)
            result = "Could not get the server list from " + host + " (" + masterError + ")." +
                     (favourites.Count > 0 ? " Showing your favourites." : "");
        else if (listed.Count == 0) result = host + " lists no servers.";
        else result = replies + " of " + listed.Count + " servers answered (" + fromMaster +
                      " from " + host + ").";
        // Clears the refresh state and re-enables the button on the UI thread, whether the refresh
        // succeeded or not.
        launcher.OnUi(delegate {
            refreshing = false;
            refreshButton.IsEnabled = true;
            if (background) {
                // The background list comes back all at once, so the listing swaps in one step:
                // old rows out, new rows in.
                if (masterError == null) servers.Clear();
                foreach (ServerInfo info in snapshot) {
                    servers.RemoveAll(delegate(ServerInfo server) {
                        return server.QueryAddress.Equals(info.QueryAddress);
                    });
                    servers.Add(info);
                }
                ShowServers();
            }
            if (ServersChanged != null) ServersChanged();
            if (!background) launcher.Status(result);
            // UpdateEmptyText only uses this message when there are no servers at all.
            UpdateEmptyText(masterError != null ? "Could not reach the master server " + host + "." :
                host + " lists no servers.");
        });
    }

    // IP:port out of favourite and custom-server keys.
    private static IPEndPoint ParseIp(string text) {
        int separator = text.LastIndexOf(':');
        IPAddress address;
        int port;
        if (separator > 0 && IPAddress.TryParse(text.Substring(0, separator), out address) &&
            int.TryParse(text.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
            port > 0 && port <= 65535) return new IPEndPoint(address, port);
        return null;
    }

    /// <summary>
    /// Replaces any entry with the same QueryAddress, then redraws and tells listeners; this is how
    /// each manual-refresh answer arrives.
    /// </summary>
    private void AddServer(ServerInfo info) {
        servers.RemoveAll(delegate(ServerInfo s) { return s.QueryAddress.Equals(info.QueryAddress); });
        servers.Add(info);
        ShowServers();
        if (ServersChanged != null) ServersChanged();
    }

    /// <summary>
    /// The favourites-only and hide-empty filters come first; hide-empty drops servers with no
    /// players and servers that did not answer. The search text then has to appear in the name, map
    /// or mode, ignoring case under the current culture.
    /// </summary>
    private bool Shown(ServerInfo info) {
        if (favouritesBox.IsChecked == true && !IsFavourite(info)) return false;
        if (hideEmptyBox.IsChecked == true && (info.NumPlayers == 0 || info.Offline)) return false;
        string text = searchBox.Text.Trim();
        return text.Length == 0 || info.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
            info.Map.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
            info.Mode.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// Answering servers come before silent ones, then more players come first, then lower ping. A
    /// server with 10 players at 80 ms sorts above one with 4 players at 20 ms.
    /// </summary>
    private static int Order(ServerInfo a, ServerInfo b) {
        if (a.Offline != b.Offline) return a.Offline ? 1 : -1;
        if (a.NumPlayers != b.NumPlayers) return b.NumPlayers.CompareTo(a.NumPlayers);
        return a.Ping.CompareTo(b.Ping);
    }

    private ServerRow Row(ServerInfo info) {
        // A version string containing "nxp" (any case) gets the Text2 brush instead of Text3.
        bool seltavo = info.Version.IndexOf("nxp", StringComparison.OrdinalIgnoreCase) >= 0;
        ServerRow row = new ServerRow {
            Info = info, Name = info.Name,
            Sub = info.Offline ? "No answer" :
                (info.ListedAddress != null ? "Your server  ·  " : "") + info.Map +
                (info.Mode.Length > 0 ? "  ·  " + info.Mode : ""),
            Version = info.Version,
            VersionVisibility = info.Version.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            VersionFore = Xaml.Brush(seltavo ? "Text2" : "Text3"),
            Players = info.Offline ? "" : info.NumPlayers + " / " + info.MaxPlayers,
            PlayerNames = info.Offline ? null : info.PlayerNames(16),
            FillWidth = info.MaxPlayers > 0 ? BarWidth * Math.Min(1.0, (double)info.NumPlayers / info.MaxPlayers) : 0,
            Ping = info.Offline ? "" : info.Ping.ToString(CultureInfo.InvariantCulture),
            PingBrush = PingBrush(info.Ping),
            StarVisibility = IsFavourite(info) ? Visibility.Visible : Visibility.Collapsed,
            LockVisibility = info.Password ? Visibility.Visible : Visibility.Collapsed,
            Opacity = info.Offline ? 0.55 : 1.0
        };
        // A clan with a logo shows the logo; a clan without one shows its bracketed tag instead.
        ClanInfo clan = clans == null ? null : clans.ClanOf(info);
        row.ClanLogo = clan == null ? null : clans.Logo(clan);
        row.ClanLogoVisibility = row.ClanLogo != null ? Visibility.Visible : Visibility.Collapsed;
        row.ClanTag = clan == null ? "" : "[" + clan.Tag + "]";
        row.ClanTagVisibility = clan != null && row.ClanLogo == null ? Visibility.Visible : Visibility.Collapsed;
        row.ClanTip = clan == null ? null : "Run by the clan [" + clan.Tag + "] " + clan.Name;
        string code;
        // A cached country sets the flag at once; otherwise a lookup starts and LookUpCountry
        // patches the row when it answers.
        if (countries.TryGetValue(info.QueryAddress.Address.ToString(), out code)) SetFlag(row, code);
        else LookUpCountry(info.QueryAddress.Address);
        // Art returns the cached brush or null and starts a load. The callback patches every
        // current row with the same map key, because rows may have been rebuilt since this row was
        // made.
        row.Art = Art(thumbnails, info.Map, 160, delegate {
            // One answer can bring pictures for several rows at once.
            foreach (ServerRow visible in rows)
                if (MapArt.Key(visible.Info.Map) == MapArt.Key(info.Map))
                    visible.Art = thumbnails[MapArt.Key(info.Map)];
        });
        return row;
    }

    /// <summary>
    /// At 50 ms or less the colour is green, and from 50 to 120 ms it blends green to amber. From
    /// 120 to 220 ms it blends amber to red, and above that it is red. At 85 ms, t is 35/70 = 0.5,
    /// which gives RGB(162, 213, 74). The brush is frozen so it can be shared.
    /// </summary>
    public static Brush PingBrush(int ping) {
        Color green = Color.FromRgb(74, 222, 128), amber = Color.FromRgb(250, 204, 21),
              red = Color.FromRgb(248, 113, 113);
        Color colour = ping <= 50 ? green : ping <= 120 ? Mix(green, amber, (ping - 50) / 70.0) :
            ping <= 220 ? Mix(amber, red, (ping - 120) / 100.0) : red;
        SolidColorBrush brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Straight-line blend for each channel; with t between 0 and 1 every result stays within a
    /// byte, and the cast drops the fraction.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) {
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    // One lookup per address: several rows can carry the same address, and one lookup for it
    // is plenty.
    private void LookUpCountry(IPAddress address) {
        // Checked and recorded on the UI thread before the work item starts, so two rows with one
        // address start only one lookup.
        string ip = address.ToString();
        if (asking.Contains(ip)) return;
        asking.Add(ip);
        // The country lookup and the flag decode run off the UI thread. A flag that fails to
        // decode leaves flag null, and the code is still stored.
        ThreadPool.QueueUserWorkItem(delegate {
            string code = Geo.Country(address);
            Brush flag = null;
            if (code.Length > 0) try {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(Geo.Flag(code));
                // OnLoad reads the whole stream during EndInit, and Freeze lets the image and
                // brush cross to the UI thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                flag = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                flag.Freeze();
            } catch (Exception) {}
            // Applies the result to every row with this IP. The details are redrawn without
            // retyping the address box.
            launcher.OnUi(delegate {
                countries[ip] = code;
                if (flag != null) flags[code] = flag;
                foreach (ServerRow row in rows)
                    if (row.Info.QueryAddress.Address.ToString() == ip) SetFlag(row, code);
                ServerInfo selected = Selected();
                if (selected != null && selected.QueryAddress.Address.ToString() == ip)
                    ShowSelected(false);
            });
        });
    }

    // Flags are shared between rows the way thumbnails are; one that won't load quietly stays
    // blank.
    private void SetFlag(ServerRow row, string code) {
        Brush flag;
        // No flag when the code is empty or its flag failed to load.
        row.Flag = code.Length > 0 && flags.TryGetValue(code, out flag) ? flag : null;
        row.Country = code.Length > 0 ? Geo.CountryName(code) : "";
    }

    // The picture of the map the server is playing on, from the map cache in the game
    // folder. The list asks for a small one; the selected server's own picture, shown large when
    // picked, asks for a bigger copy.
    // The bottom strip of a picture is what the layout shows.
    private static Brush Fill(BitmapSource picture, bool scenery) {
        // With scenery on, the crop starts 34% down the picture and keeps the lower 66%; the
        // page's header picture is passed without it and shown whole.
        ImageBrush brush = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
        if (scenery) {
            brush.Viewbox = new Rect(0, 0.34, 1, 0.66);
            brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
        }
        brush.Freeze(); // shared by many rows of the list, and shared between threads
        return brush;
    }

    /// <summary>
    /// The cache holds a brush, or null while a load runs or after a load found no picture. Marking
    /// the key null first means later requests return null without starting another load, and a
    /// failed load is never retried. An empty key loads nothing.
    /// </summary>
    private Brush Art(Dictionary<string, Brush> known, string map, int width, Action ready) {
        string key = MapArt.Key(map);
        if (key.Length == 0) return null;
        Brush brush;
        if (known.TryGetValue(key, out brush)) return brush; // picture, or null when none exists
        known[key] = null;
        // The game folder is read here, on the UI thread, before the work item runs.
        string game = launcher.HasGame ? launcher.GameFolder : null;
        ThreadPool.QueueUserWorkItem(delegate {
            BitmapSource picture = MapArt.Load(game, map, width);
            // A missing picture leaves the null entry in place and never calls ready.
            if (picture == null) return;
            Brush loaded = Fill(picture, true);
            launcher.OnUi(delegate {
                if (known == pictures) Xaml.KeepOnly(pictures, delegate { return true; }, key);
                known[key] = loaded;
                ready();
            });
        });
        return null;
    }

    /// <summary>
    /// Rebuilds the rows from servers. selectionMatches is true only when the address box still
    /// shows the selected server's join address. It is passed on as updateAddress, so an address
    /// the user typed over the selection is left alone.
    /// </summary>
    private void ShowServers() {
        ServerInfo selected = Selected();
        bool selectionMatches = selected != null &&
            addressBox.Text == Format(selected.JoinAddress);
        List<ServerInfo> shown = new List<ServerInfo>();
        foreach (ServerInfo info in servers) if (Shown(info)) shown.Add(info);
        shown.Sort(Order);
        // SelectionChanged fires while the rows are being filled in; the selection is shown once,
        // after.
        rebuildingRows = true;
        try {
            // The rows are new objects each time, so the selection is moved onto the new row with
            // the same QueryAddress.
            rows.Clear();
            foreach (ServerInfo info in shown) {
                ServerRow row = Row(info);
                rows.Add(row);
                if (selected != null && info.QueryAddress.Equals(selected.QueryAddress))
                    serverList.SelectedItem = row;
            }
        } finally { rebuildingRows = false; }
        // The count covers all servers that answered, not just those shown. With 12 servers, 9
        // answering and 5 shown, it reads "9 servers, 5 shown".
        int alive = servers.FindAll(delegate(ServerInfo s) { return !s.Offline; }).Count;
        countText.Text = servers.Count == 0 ? "" : alive + (alive == 1 ? " server" : " servers") +
            (shown.Count != servers.Count ? ", " + shown.Count + " shown" : "");
        UpdateEmptyText(null);
        ShowSelected(selectionMatches);
    }
    /// <summary>
    /// The clan panel is hidden when the server has no clan. The Discord button is hidden when the
    /// clan has no link, and its Tag carries the link for the click handler.
    /// </summary>
    private void ShowClan(ServerInfo info) {
        ClanInfo clan = clans == null ? null : clans.ClanOf(info);
        ((FrameworkElement)Root.FindName("DetailClan")).Visibility = clan != null ? Visibility.Visible : Visibility.Collapsed;
        if (clan == null) return;
        ((Border)Root.FindName("DetailClanLogo")).Background = clans.Logo(clan);
        ((Border)Root.FindName("DetailClanLogo")).Visibility = clans.Logo(clan) != null ? Visibility.Visible : Visibility.Collapsed;
        ((System.Windows.Documents.Run)Root.FindName("DetailClanTag")).Text = "[" + clan.Tag + "] ";
        ((System.Windows.Documents.Run)Root.FindName("DetailClanName")).Text = clan.Name;
        Button discord = (Button)Root.FindName("DetailClanDiscord");
        discord.Visibility = clan.Discord.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        discord.Tag = clan.Discord;
    }

    /// <summary>
    /// Rows present clears the message, and servers that are all filtered out get the filter
    /// message. With no servers at all, whenNone is used, and a null whenNone leaves the current
    /// text, such as the "Getting the server list" message.
    /// </summary>
    private void UpdateEmptyText(string whenNone) {
        if (rows.Count > 0) emptyText.Text = "";
        else if (servers.Count > 0) emptyText.Text = "No server matches the filters.";
        else if (whenNone != null) emptyText.Text = whenNone;
    }
    private ServerInfo Selected() {
        ServerRow row = serverList.SelectedItem as ServerRow;
        return row == null ? null : row.Info;
    }

    /// <summary>
    /// Favourite keys are the formatted QueryAddress strings, the same form that RefreshServers
    /// parses back.
    /// </summary>
    private bool IsFavourite(ServerInfo info) {
        return launcher.Settings.Favourites.Contains(Format(info.QueryAddress));
    }

    /// <summary>
    /// A known server matching the typed address is keyed by its QueryAddress; otherwise the typed
    /// address is the key. The settings are saved and the rows redrawn, so the star updates.
    /// </summary>
    private void ToggleFavourite() {
        IPEndPoint address = Game.ParseAddress(addressBox.Text);
        if (address == null) {
            launcher.Status("Pick a server, or type an address like 1.2.3.4:26001.");
            return;
        }
        // Keyed the way the server itself is asked.
        ServerInfo server = FindServer(address);
        string key = Format(server != null ? server.QueryAddress : address);
        List<string> list = launcher.Settings.Favourites;
        if (list.Contains(key)) {
            list.Remove(key);
            launcher.Status(key + " removed from favourites.");
        } else {
            list.Add(key);
            launcher.Status(key + " added to favourites.");
        }
        launcher.Settings.Save();
        ShowServers();
        UpdateFavouriteButton();
    }

    // A server nothing lists on the master: ask the typed address (1.2.3.4:26001), keep it in the
    // list either way, and put it in favourites so every refresh asks again.
    public void AddCustomServer(string text) {
        text = (text ?? "").Trim();
        if (text.Length == 0) { addServerBox.Focus(); return; }
        addServerPopup.IsOpen = false;
        launcher.Status("Asking " + text + "...");
        new Thread(delegate() {
            IPEndPoint address = null;
            ServerInfo answer = null;
            try { address = Game.ParseAddress(text);
                if (address != null) {
                    // The same inside-address swap as in RefreshWorker, so a server behind the
                    // same router can be asked.
                    IPEndPoint inside = ServerListing.Reachable(address, ServerListing.CachedPublicAddress(),
                        ServerSetup.InternetAddress());
                    GameSpy.QueryServers(new List<IPEndPoint> { inside }, 2000, delegate(ServerInfo info) { answer = info; });
                    if (answer != null && !inside.Equals(address)) answer.ListedAddress = address;
                } } catch (Exception) {}
            // A null address means the text was unreadable; CustomServerAnswered tells this case
            // apart from a silent server.
            launcher.OnUi(delegate { CustomServerAnswered(text, address, answer); });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A readable address always becomes a favourite and a list entry, answered or not. Pick then
    /// selects its row, or fills the address box when filters hide the row.
    /// </summary>
    private void CustomServerAnswered(string text, IPEndPoint address, ServerInfo answer) {
        if (address == null) {
            launcher.Status("No server address in \"" + text + "\". Type it like 1.2.3.4:26001.");
            return;
        }
        ServerInfo info = answer ?? ServerInfo.NoAnswer(address);
        // For an answer, QueryAddress is the address that was actually asked, which is the inside
        // one after a swap.
        string key = Format(info.QueryAddress);
        List<string> list = launcher.Settings.Favourites;
        bool wasFavourite = list.Contains(key);
        if (!wasFavourite) { list.Add(key); launcher.Settings.Save(); }
        AddServer(info);
        Pick(info);
        UpdateFavouriteButton();
        launcher.Status(answer != null
            ? info.Name + " (" + key + ") answered in " + info.Ping + " ms" +
              (wasFavourite ? "; it is in your favourites." : " and is in your favourites now.")
            : key + " did not answer" + (wasFavourite
                ? "; it stays in your favourites."
                : ". It is in your favourites and asked again at every refresh."));
    }

    /// <summary>
    /// Uses ParseIp, so only literal IP:port text can show the favourite state; other text uses an
    /// empty key, which matches no favourite.
    /// </summary>
    private void UpdateFavouriteButton() {
        IPEndPoint address = ParseIp(addressBox.Text.Trim());
        ServerInfo server = address == null ? null : FindServer(address);
        string key = address == null ? "" : Format(server != null ? server.QueryAddress : address);
        bool favourite = launcher.Settings.Favourites.Contains(key);
        favouriteGlyph.Text = favourite ? "\uE735" : "\uE734";
        favouriteButton.ToolTip = favourite ? "Remove from favourites" : "Add to favourites";
    }

    /// <summary>
    /// Matches the join or the query address and returns the first match in list order; servers
    /// that are not in the list give null.
    /// </summary>
    private ServerInfo FindServer(IPEndPoint address) {
        foreach (ServerInfo server in servers)
            if (server.JoinAddress.Equals(address) || server.QueryAddress.Equals(address)) return server;
        return null;
    }

    /// <summary>
    /// Passwords are stored under the QueryAddress of a known server, so its join address and query
    /// address share one saved password.
    /// </summary>
    private string PasswordKey(IPEndPoint address) {
        ServerInfo server = FindServer(address);
        return Format(server != null ? server.QueryAddress : address);
    }

    /// <summary>
    /// A bare IP gets Game.DefaultServerPort appended before parsing; empty or unreadable text
    /// gives null.
    /// </summary>
    private static IPEndPoint PasswordAddress(string text) {
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        return ParseIp(text.IndexOf(':') >= 0 ? text :
            text + ":" + Game.DefaultServerPort.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Unreadable text and an unchanged server key both leave the box as it is. Otherwise the saved
    /// password is loaded, and the remember box is ticked only when one exists.
    /// </summary>
    private void ShowSavedPassword(string text) {
        IPEndPoint address = PasswordAddress(text);
        if (address == null) return;
        string key = PasswordKey(address);
        if (key == passwordAddress) return;
        passwordAddress = key;
        string saved = launcher.Settings.GetServerPassword(key);
        passwordBox.Password = saved;
        rememberPasswordBox.IsChecked = saved.Length > 0;
    }

    /// <summary>
    /// Ticking the box with an empty password stores nothing. Unticking it only touches the
    /// settings when a password is stored.
    /// </summary>
    private void RememberPasswordChanged() {
        IPEndPoint address = PasswordAddress(addressBox.Text);
        if (address == null) return;
        string key = PasswordKey(address);
        if (rememberPasswordBox.IsChecked == true) {
            string password = Game.Clean(passwordBox.Password, Game.MaxPasswordLength);
            if (password.Length == 0) return;
            launcher.Settings.SetServerPassword(key, password);
            launcher.Settings.Save();
            launcher.Status("Password for " + key + " saved.");
        } else if (launcher.Settings.HasServerPassword(key)) {
            launcher.Settings.ForgetServerPassword(key);
            launcher.Settings.Save();
            launcher.Status("Saved password for " + key + " removed.");
        }
    }

    // Redrawing the same server must not retype the address another control has focus on.
    private void ShowSelected(bool updateAddress = true) {
        ServerInfo info = Selected();
        noSelection.Visibility = info == null ? Visibility.Visible : Visibility.Collapsed;
        details.Visibility = info == null ? Visibility.Collapsed : Visibility.Visible;
        if (info == null) return;
        if (updateAddress) addressBox.Text = Format(info.JoinAddress);
        ShowPicture(info);
        Text("MapText", info.Offline ? "No answer" : info.Map);
        Text("ServerText", info.Name);
        ShowClan(info);
        // The score band needs both team scores; one score alone hides it.
        bool hasScore = info.Rule("score_t0").Length > 0 && info.Rule("score_t1").Length > 0;
        ((FrameworkElement)Root.FindName("ScoreBand")).Visibility = hasScore ? Visibility.Visible : Visibility.Collapsed;
        Text("TeamA", info.TeamName(0)); Text("ScoreA", info.Rule("score_t0"));
        Text("ScoreB", info.Rule("score_t1")); Text("TeamB", info.TeamName(1));
        Text("TimeText", info.Rule("timeleft"));

        // A new list is built on every redraw, so the player list always matches the current
        // ServerInfo.
        List<PlayerRow> playerRows = new List<PlayerRow>();
        foreach (PlayerInfo player in info.Players) playerRows.Add(new PlayerRow {
            Name = player.Name, Team = info.TeamName(player.Team),
            Score = player.Frags + " / " + player.Deaths, Ping = player.Ping.ToString(CultureInfo.InvariantCulture),
            PingBrush = PingBrush(player.Ping)
        });
        ((System.Windows.Controls.ItemsControl)Root.FindName("PlayerList")).ItemsSource = playerRows;
        ((FrameworkElement)Root.FindName("NoPlayers")).Visibility =
            playerRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        List<RuleRow> ruleRows = new List<RuleRow>();
        string code;
        // The flag and location come from the caches; before the country lookup answers they are
        // empty and hidden.
        countries.TryGetValue(info.QueryAddress.Address.ToString(), out code);
        Brush flag = null;
        if (!string.IsNullOrEmpty(code)) flags.TryGetValue(code, out flag);
        Border flagBox = (Border)Root.FindName("DetailFlag");
        flagBox.Background = flag;
        flagBox.Visibility = flag != null ? Visibility.Visible : Visibility.Collapsed;
        Rule(ruleRows, "Location", string.IsNullOrEmpty(code) ? "" : Geo.CountryName(code));
        // Ping and password rows are left out for servers that did not answer.
        if (!info.Offline) Rule(ruleRows, "Ping", info.Ping + " ms");
        Rule(ruleRows, "Version", info.Version);
        Rule(ruleRows, "Progress", Progress(info.Rule("mapstat")));
        Rule(ruleRows, "Team damage", OnOff(info.Rule("teamdamage")));
        Rule(ruleRows, "Auto balance", OnOff(info.Rule("autobalance")));
        Rule(ruleRows, "Sniper rifles", OnOff(info.Rule("sniper")));
        Rule(ruleRows, "Max ping", info.Rule("pingmax"));
        Rule(ruleRows, "Dedicated", YesNo(info.Rule("dedicated")));
        if (!info.Offline) Rule(ruleRows, "Password", info.Password ? "Yes" : "No");
        ((System.Windows.Controls.ItemsControl)Root.FindName("RuleList")).ItemsSource = ruleRows;
    }

    /// <summary>
    /// Shows the 720-wide picture once it is loaded, and the header picture until then. The
    /// callback redraws only if the selected server is still on a map with the same key.
    /// </summary>
    private void ShowPicture(ServerInfo info) {
        Brush picture = Art(pictures, info.Map, 720, delegate {
            ServerInfo selected = Selected();
            if (selected != null && MapArt.Key(selected.Map) == MapArt.Key(info.Map)) ShowPicture(selected);
        });
        mapPicture.Background = picture ?? noPicture;
    }

    private void Text(string name, string text) { ((TextBlock)Root.FindName(name)).Text = text; }

    /// <summary>
    /// Empty values add no row, so rules a server does not report simply do not appear.
    /// </summary>
    private static void Rule(List<RuleRow> rules, string name, string value) {
        if (!string.IsNullOrEmpty(value)) rules.Add(new RuleRow { Name = name, Value = value });
    }

    // "203.0.113.74:26001".
    private static string Format(IPEndPoint address) {
        // The port is written with the invariant culture so the text parses back through ParseIp.
        return address.Address + ":" + address.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "1" and "0" become On and Off; any other value passes through, and an empty one is then
    /// dropped by Rule.
    /// </summary>
    private static string OnOff(string value) {
        return value == "1" ? "On" : value == "0" ? "Off" : value;
    }

    private static string YesNo(string value) {
        return value == "1" ? "Yes" : value == "0" ? "No" : value;
    }

    // "roundlimit_3 scorelimit_50" to "round 3, score 50".
    private static string Progress(string mapstat) {
        List<string> parts = new List<string>();
        foreach (string token in mapstat.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            int separator = token.IndexOf('_');
            string rule = separator > 0 ? token.Substring(0, separator) : "";
            string value = separator > 0 ? token.Substring(separator + 1) : token;
            if (rule == "roundlimit") parts.Add("round " + value);
            else if (rule == "scorelimit") parts.Add("score " + value);
            else parts.Add(token);
        }
        return string.Join(", ", parts.ToArray());
    }

    private void Join() {
        // The name is checked first, so a missing name stops the join before the address is read.
        string name = Game.Clean(playerName(), Game.MaxNameLength);
        if (name.Length == 0) { launcher.Error("No name yet", "Type your player name at the bottom first."); return; }
        IPEndPoint address = Game.ParseAddress(addressBox.Text);
        if (address == null) {
            launcher.Status("Pick a server, or type an address like 1.2.3.4:26001.");
            addressBox.Focus();
            return;
        }
        ServerInfo info = FindServer(address);
        string key = PasswordKey(address);
        string password = Game.Clean(passwordBox.Password, Game.MaxPasswordLength);
        // An empty box falls back to the password saved for this server's key.
        if (password.Length == 0) password = launcher.Settings.GetServerPassword(key);
        // The password check only applies to servers in the list that report needing one; typed
        // unknown addresses go straight through.
        if (info != null && info.Password && password.Length == 0) {
            launcher.Status("This server needs a password.");
            passwordBox.Focus();
            return;
        }
        // The address and filters are written into the settings before the game starts.
        SaveSettings();
        if (password.Length > 0)
            launcher.Settings.SetServerPassword(key, rememberPasswordBox.IsChecked == true ? password : "");
        string label = info != null && !info.Offline ? info.Name : Format(address);
        // The server's reported version decides whether it is joined the v1.3 way.
        bool v13 = info != null && !info.Offline && Game.IsVersion13(info.Version);
        launcher.Start("igi2.exe", Game.JoinArguments(address, name, password, windowed(), v13), "Joining " + label + "...", true);
    }
}
}
