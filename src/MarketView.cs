/*
 * Runs the mod market tab: it fetches a mod list on a background thread, shows it as a filterable
 * grid with a detail pane, and installs or removes mods in the game folder. Load falls back from
 * the network to a saved copy and then to a built-in list, and hands the result to Loaded, which
 * leads through BuildCategories and ReadInstalled to ShowMods and ShowDetails. Shared dictionaries
 * for installed versions, ready and arriving downloads, and armed mods drive every badge and
 * button. A watched downloads folder feeds DownloadsChanged, which can install an armed mod
 * automatically. Long work runs on worker threads and returns through launcher.OnUi; the busy
 * field allows one install or removal at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalsaNex
{
    // Browse, install and remove mods.
    internal sealed class MarketView
    {
        public readonly FrameworkElement Root;
        private readonly Launcher launcher;
        private readonly ListBox grid;
        private readonly TextBox searchBox;
        private readonly ItemsControl categories;
        private readonly TextBlock countText;
        private readonly FrameworkElement emptyPanel;
        private readonly TextBlock emptyText;
        private readonly Button refreshButton, installButton, removeButton, pageButton, chooseButton;
        /// <summary>
        /// Mods in list order as last parsed; ScanDownloads and ReadInstalled only look at mods in
        /// here.
        /// </summary>
        private readonly List<MarketMod> mods = new List<MarketMod>();
        /// <summary>
        /// Mod id to the version ReadInstalled found in the game folder; a key here means
        /// installed, even if the version string is empty.
        /// </summary>
        private readonly Dictionary<string, string> installed = new Dictionary<string, string>();
        /// <summary>
        /// Mod id to the first complete file ScanDownloads found for it in the downloads folder.
        /// </summary>
        private readonly Dictionary<string, LocalDownload> ready = new Dictionary<string, LocalDownload>();
        /// <summary>
        /// Mod id to the first incomplete file met before any complete one, so a mod can be in both
        /// this and ready; Badge checks ready first.
        /// </summary>
        private readonly Dictionary<string, LocalDownload> downloading = new Dictionary<string, LocalDownload>();
        /// <summary>
        /// Ids of mods whose Install was pressed before their download existed; DownloadsChanged
        /// installs them once a wanted file turns up, and InstallFromZip disarms them.
        /// </summary>
        private readonly HashSet<string> armed = new HashSet<string>();
        /// <summary>
        /// Debounce for watcher events: each event restarts the timer, so a download that writes
        /// for a while is rescanned once, 1.5 seconds after its last event.
        /// </summary>
        private readonly DispatcherTimer rescan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        private FileSystemWatcher watcher;
        /// <summary>
        /// Picture cache keyed by Key(url, width); a null value means a load is under way or has
        /// failed, so Picture does not queue it again.
        /// </summary>
        private readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        private const int RowPictureWidth = 224;
        private const int DetailPictureWidth = 720;
        private static readonly string DetailSuffix = "@" + DetailPictureWidth.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The chosen category name; an empty string means all categories.
        /// </summary>
        private string category = "";
        /// <summary>
        /// Where the shown list came from, as text for the count line; set by Loaded.
        /// </summary>
        private string source = "";
        /// <summary>
        /// Set by ReadInstalled: null when there is no game or no plugin file, and an empty string
        /// passes every requirement in MissingRequirement while null fails any.
        /// </summary>
        private string seltavo;                // version of the patch, null if the game has none
        /// <summary>
        /// Install, InstallFromZip and Remove refuse to start while this is set, and the worker's
        /// UI callback clears it before ReadInstalled runs.
        /// </summary>
        private string busy;                  // id of the mod being installed

        /// <summary>
        /// Finds the named controls in the loaded XAML and wires their events; nothing is fetched
        /// or scanned until Activate is called.
        /// </summary>
        public MarketView(Launcher launcher)
        {
            this.launcher = launcher;
            Root = Xaml.Load<FrameworkElement>("MarketView.xaml");
            grid = Xaml.Find<ListBox>(Root, "ModGrid");
            searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
            categories = Xaml.Find<ItemsControl>(Root, "Categories");
            countText = Xaml.Find<TextBlock>(Root, "CountText");
            emptyPanel = Xaml.Find<FrameworkElement>(Root, "EmptyPanel");
            emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
            refreshButton = Xaml.Find<Button>(Root, "RefreshButton");
            installButton = Xaml.Find<Button>(Root, "InstallButton");
            removeButton = Xaml.Find<Button>(Root, "RemoveButton");
            pageButton = Xaml.Find<Button>(Root, "PageButton");
            chooseButton = Xaml.Find<Button>(Root, "ChooseButton");

            grid.SelectionChanged += (a, b) =>
            {
                ShowDetails();
            };
            searchBox.TextChanged += (a, b) =>
            {
                ShowMods();
            };
            refreshButton.Click += (a, b) =>
            {
                Load();
            };
            // Four routes, in this order: a direct download installs; a ready file in Downloads
            // installs from its zip; a Downloads mod with no file yet is armed and its page
            // opened, so DownloadsChanged installs it when the download lands; anything else only
            // opens the page.
            installButton.Click += (a, b) =>
            {
                MarketMod mod = Selected();
                if (mod == null)
                {
                    return;
                }
                if (mod.CanInstall)
                {
                    Install(mod);
                    return;
                }
                LocalDownload local;
                if (mod.FromDownloads && ready.TryGetValue(mod.Id, out local))
                {
                    InstallFromZip(mod, local, false);
                    return;
                }
                if (mod.FromDownloads)
                {
                    armed.Add(mod.Id);
                    OpenPage(mod);
                    launcher.Status("Download " + mod.NexusFile + " on Nexus Mods. It installs when the download is done.");
                    ShowDetails();
                    return;
                }
                OpenPage(mod);
            };
            chooseButton.Click += (a, b) =>
            {
                MarketMod mod = Selected();
                if (mod != null)
                {
                    ChooseZip(mod);
                }
            };
            // Stopping first makes each burst of watcher events lead to a single rescan.
            rescan.Tick += (a, b) =>
            {
                rescan.Stop();
                DownloadsChanged();
            };
            removeButton.Click += (a, b) =>
            {
                MarketMod mod = Selected();
                if (mod != null)
                {
                    Remove(mod);
                }
            };
            pageButton.Click += (a, b) =>
            {
                MarketMod mod = Selected();
                if (mod != null)
                {
                    OpenPage(mod);
                }
            };
        }

        private bool loading;
        private bool loaded;

        /// <summary>
        /// An empty or blank MarketUrl setting falls back to the default list address.
        /// </summary>
        private string ListUrl
        {
            get { return launcher.Settings.MarketUrl.Trim().Length > 0 ? launcher.Settings.MarketUrl.Trim() : "https://launcher-mods.example/launcher/mods.json"; }
        }

        // The folder the launcher looks in. Nothing in here is ever moved or
        // deleted: the user's copy of a mod must stay where they put it.
        private string DownloadsFolder
        {
            get { return launcher.Settings.DownloadsFolder.Trim().Length > 0 ? launcher.Settings.DownloadsFolder.Trim() : Market.DownloadsFolder(); }
        }

        // The downloads folder is watched while the Market is showing, so a
        // mod manager download appears without touching Refresh. Nothing is
        // installed from it until the user takes a mod and presses Install.
        private void Watch()
        {
            if (watcher != null)
            {
                return;
            }
            string folder = DownloadsFolder;
            if (!Directory.Exists(folder))
            {
                return;
            }
            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Watcher events arrive off the UI thread, so restarting the DispatcherTimer is passed
            // to launcher.OnUi.
            FileSystemEventHandler changed = delegate
            {
                launcher.OnUi(delegate
                {
                    rescan.Stop();
                    rescan.Start();
                });
            };
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Deleted += changed;
            // Renamed uses its own handler type, so it is wrapped to reuse the same debounce.
            watcher.Renamed += delegate (object sender, RenamedEventArgs e) { changed(sender, e); };
            watcher.EnableRaisingEvents = true;
        }

        // What each mod's files in the downloads folder say: the first
        // complete file is ready, otherwise the first one still arriving is
        // downloading. Nothing is installed here: the user's copy of a mod
        // stays where they put it.
        private void ScanDownloads()
        {
            ready.Clear();
            downloading.Clear();
            string folder = DownloadsFolder;
            foreach (MarketMod mod in mods)
            {
                if (!mod.FromDownloads)
                {
                    continue;
                }
                foreach (LocalDownload file in Market.FindDownloads(mod, folder))
                {
                    if (Market.Complete(file.Path))
                    {
                        ready[mod.Id] = file;
                        break;
                    }
                    if (!downloading.ContainsKey(mod.Id))
                    {
                        downloading[mod.Id] = file;
                    }
                }
            }
        }

        /// <summary>
        /// Compares ready paths from before and after a rescan and acts only on mods whose ready
        /// file is new or has a different path, so an unchanged file never triggers a second
        /// install or message.
        /// </summary>
        private void DownloadsChanged()
        {
            var before = new Dictionary<string, string>();
            foreach (KeyValuePair<string, LocalDownload> was in ready)
            {
                before[was.Key] = was.Value.Path;
            }
            ScanDownloads();
            ShowMods();
            foreach (MarketMod mod in mods)
            {
                LocalDownload file;
                string old;
                if (!ready.TryGetValue(mod.Id, out file)
                    || (before.TryGetValue(mod.Id, out old) && old == file.Path))
                {
                    continue;
                }
                // An armed mod is installed only if WantsInstall says so; otherwise, and for
                // unarmed mods, the user only gets a status line. InstallFromZip returns at once
                // while busy, so a second armed mod in the same pass keeps its arm.
                if (armed.Contains(mod.Id) && WantsInstall(mod, file))
                {
                    InstallFromZip(mod, file, true);
                }
                else
                {
                    launcher.Status(mod.NexusFile + " " + file.Version + " is in Downloads. Install it from the Market.");
                }
            }
        }

        // A download is wanted if the mod is not installed or the download
        // is newer than what the game has.
        private bool WantsInstall(MarketMod mod, LocalDownload file)
        {
            string inGame;
            return !installed.TryGetValue(mod.Id, out inGame) || Market.CompareVersions(file.Version, inGame) > 0;
        }

        // The list last downloaded, kept beside the launcher so the Market
        // still has something to show offline.
        private static string SavedList
        {
            get { return Path.Combine(Path.Combine(Market.DataFolder, "Cache"), "mods.json"); }
        }

        // Called when the Market tab is shown, so saving a mod download in
        // the browser updates Install without pressing Refresh.
        public void Activate()
        {
            Watch();
            if (!loaded)
            {
                Load();
            }
            else
            {
                ReadInstalled();
            }
        }

        // What is installed belongs to the game folder, not to the list, so
        // picking another game does not need a refetch.
        public void GameFolderChanged()
        {
            if (loaded)
            {
                ReadInstalled();
            }
        }

        /// <summary>
        /// The loading flag stops a second fetch while one is running; loaded is set at once, so
        /// Activate never starts a second automatic load, and later loads come only from Refresh.
        /// </summary>
        private void Load()
        {
            if (loading)
            {
                return;
            }
            loading = true;
            loaded = true;
            refreshButton.IsEnabled = false;
            countText.Text = "Getting the mod list...";
            string url = ListUrl;
            // Background thread so the window stays responsive during the network fetch;
            // everything it produces goes back through launcher.OnUi to Loaded.
            var worker = new Thread(delegate ()
            {
                string json = null;
                string from;
                string problem = null;
                try
                {
                    json = Market.FetchList(url);
                    // Parsed once here only to check the text; a list that fails to parse throws
                    // into the catch below and is never written over the saved copy.
                    Market.Parse(json, new List<string>());
                    from = "list from " + new Uri(url).Host;
                    // A failure to save the copy is ignored, since the fetched list is still
                    // shown.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(SavedList));
                        File.WriteAllText(SavedList, json, new UTF8Encoding(false));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                catch (Exception ex)
                {
                    problem = ex.Message;
                    json = null;
                    from = null;
                }
                // Fallback chain: fetched list, then the saved copy, then the list embedded in the
                // program. A fetch error is kept in problem even when a fallback is shown, so the
                // user is told which list they see.
                if (json == null && File.Exists(SavedList))
                {
                    json = File.ReadAllText(SavedList, Encoding.UTF8);
                    from = "saved list from " + File.GetLastWriteTime(SavedList).ToString("d MMM yyyy");
                }
                if (json == null)
                {
                    json = BuiltInList();
                    from = "built-in list";
                }
                var skipped = new List<string>();
                List<MarketMod> result;
                try
                {
                    // The chosen text is parsed again with a list that collects skipped entries;
                    // if this parse throws, the tab shows no mods and the error becomes the
                    // problem message.
                    result = Market.Parse(json, skipped);
                }
                catch (Exception ex)
                {
                    result = new List<MarketMod>();
                    problem = ex.Message;
                }
                launcher.OnUi(delegate { Loaded(result, from, problem, skipped); });
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Reads the list embedded in the assembly as a manifest resource.
        /// </summary>
        private static string BuiltInList()
        {
            using (Stream stream = typeof(MarketView).Assembly.GetManifestResourceStream("JalsaNex.market.mods.json"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs on the UI thread. A load error is reported ahead of skipped entries, so skipped
        /// entries are not mentioned when there was also an error.
        /// </summary>
        private void Loaded(List<MarketMod> list, string from, string problem, List<string> skipped)
        {
            loading = false;
            refreshButton.IsEnabled = true;
            mods.Clear();
            mods.AddRange(list);
            source = from ?? "";
            if (problem != null)
            {
                launcher.Status("Could not load the mod list (" + problem + "). Showing the " + source + ".");
            }
            else if (skipped.Count > 0)
            {
                launcher.Status(skipped.Count + " mod list entries skipped: " + string.Join("; ", skipped.ToArray()));
            }
            BuildCategories();
            ReadInstalled();
        }

        /// <summary>
        /// Category chips in order of first appearance, with "" first standing for All. The
        /// selected category is kept if it still exists and reset to All otherwise.
        /// </summary>
        private void BuildCategories()
        {
            var names = new List<string> { "" };
            foreach (MarketMod mod in mods)
            {
                if (mod.Category.Length > 0 && !names.Contains(mod.Category))
                {
                    names.Add(mod.Category);
                }
            }
            if (!names.Contains(category))
            {
                category = "";
            }
            var all = new List<RadioButton>();
            foreach (string name in names)
            {
                var chip = new RadioButton
                {
                    Content = name.Length > 0 ? name : "All",
                    Style = Xaml.Style("ChipChoice"),
                    GroupName = "MarketCategory",
                    IsChecked = name == category
                };
                // Each chip captures its own name, so checking it sets that category and refilters
                // the grid.
                chip.Checked += delegate
                {
                    category = name;
                    ShowMods();
                };
                all.Add(chip);
            }
            categories.ItemsSource = all;
            // The names include the All entry, so the bar shows only with two or more real
            // categories: mods all in one category give a count of 2 and hide it.
            categories.Visibility = names.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the installed versions from the game folder for mods in the current list only,
        /// then rescans downloads and redraws, since badges and buttons depend on all three.
        /// </summary>
        private void ReadInstalled()
        {
            installed.Clear();
            seltavo = null;
            if (launcher.HasGame)
            {
                foreach (MarketMod mod in mods)
                {
                    string version = Market.InstalledVersion(launcher.GameFolder, mod.Id);
                    if (version != null)
                    {
                        installed[mod.Id] = version;
                    }
                }
                // The plugin file's presence decides whether seltavo is looked up at all; without
                // it seltavo stays null.
                string unified = Path.Combine(launcher.GameFolder, "plugins\\igi2_unified.dll");
                if (File.Exists(unified))
                {
                    seltavo = Mods.SeltavoVersion(unified);
                }
            }
            ScanDownloads();
            ShowMods();
        }

        /// <summary>
        /// Category must match exactly; the trimmed search text is a case-insensitive substring
        /// test against name, author, summary and category, and an empty search matches every mod
        /// in the category.
        /// </summary>
        private bool Matches(MarketMod mod)
        {
            if (category.Length > 0 && mod.Category != category)
            {
                return false;
            }
            string search = searchBox.Text.Trim();
            return search.Length == 0
                || mod.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Author.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Summary.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Category.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // A newer version than the installed one: a ready download for a
        // mod from Downloads, or the list's version for a direct download.
        private bool UpdateWaiting(MarketMod mod)
        {
            string inGame;
            if (mod.FromDownloads)
            {
                LocalDownload file;
                return installed.TryGetValue(mod.Id, out inGame)
                    && ready.TryGetValue(mod.Id, out file)
                    && Market.CompareVersions(file.Version, inGame) > 0;
            }
            return mod.CanInstall && installed.TryGetValue(mod.Id, out inGame)
                && Market.CompareVersions(mod.Version, inGame) > 0;
        }

        /// <summary>
        /// First match wins: Update, Installed, In Downloads, Downloading, then for uninstalled
        /// mods the download size, or a label for where the page lives.
        /// </summary>
        private string Badge(MarketMod mod)
        {
            if (UpdateWaiting(mod))
            {
                return "Update";
            }
            if (installed.ContainsKey(mod.Id))
            {
                return "Installed";
            }
            if (ready.ContainsKey(mod.Id))
            {
                return "In Downloads";
            }
            if (downloading.ContainsKey(mod.Id))
            {
                return "Downloading";
            }
            return mod.CanInstall ? Market.Size(mod.Size) : mod.Page.IndexOf("nexusmods.com", StringComparison.OrdinalIgnoreCase) >= 0 ? "Nexus Mods" : "Web page";
        }

        /// <summary>
        /// Rows are new objects on every call, so the selected mod is remembered first and selected
        /// again by id after ItemsSource is replaced.
        /// </summary>
        private void ShowMods()
        {
            MarketMod selected = Selected();
            var rows = new List<MarketRow>();
            foreach (MarketMod mod in mods)
            {
                if (!Matches(mod))
                {
                    continue;
                }
                var row = new MarketRow
                {
                    Mod = mod,
                    Name = mod.Name,
                    Sub = Join(mod.Author, mod.Category),
                    Summary = mod.Summary.Length > 0 ? mod.Summary : mod.Description,
                    Badge = Badge(mod),
                    BadgeVisibility = Visibility.Visible
                };
                // If the picture is not cached yet, the row starts without art; the callback sets
                // the cached brush on every row in this list with the same image URL.
                row.Art = Picture(mod, RowPictureWidth, delegate
                {
                    foreach (MarketRow shown in rows)
                    {
                        if (shown.Mod.Image == mod.Image)
                        {
                            shown.Art = pictures[Key(mod.Image, RowPictureWidth)];
                        }
                    }
                });
                rows.Add(row);
            }
            grid.ItemsSource = rows;
            foreach (MarketRow row in rows)
            {
                if (selected != null && row.Mod.Id == selected.Id)
                {
                    grid.SelectedItem = row;
                }
            }
            // The count is the whole list, not the filtered rows: 12 mods from a fetched list read
            // as "12 mods · list from" plus the host, and an empty list shows only the source.
            int count = mods.Count;
            countText.Text = count == 0
                ? source
                : count + (count == 1 ? " mod" : " mods") + (source.Length > 0 ? "  ·  " + source : "");
            // The empty panel stays hidden while a load is running, and its text tells an empty
            // list apart from a search that matches nothing.
            emptyPanel.Visibility = rows.Count == 0 && !loading ? Visibility.Visible : Visibility.Collapsed;
            emptyText.Text = mods.Count == 0
                ? "No mods. The mod list is empty or could not be read."
                : "No mod matches the search.";
            ShowDetails();
        }

        /// <summary>
        /// Puts a dot between two parts only when both are non-empty; otherwise returns whichever
        /// is set.
        /// </summary>
        private static string Join(string a, string b)
        {
            return a.Length > 0 && b.Length > 0 ? a + "  ·  " + b : a + b;
        }

        private MarketMod Selected()
        {
            MarketRow row = grid.SelectedItem as MarketRow;
            return row == null ? null : row.Mod;
        }

        private static string Key(string image, int width)
        {
            return image + "@" + width.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the cached brush, or null while the picture loads or after it failed. The null
        /// entry is stored before queuing so repeat calls do not start a second load; on success
        /// ready runs on the UI thread so the caller can redraw.
        /// </summary>
        private Brush Picture(MarketMod mod, int width, Action ready)
        {
            if (mod.Image.Length == 0)
            {
                return null;
            }
            string key = Key(mod.Image, width);
            Brush brush;
            if (pictures.TryGetValue(key, out brush))
            {
                return brush;
            }
            pictures[key] = null;
            string url = mod.Image;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    BitmapSource image = Pictures.From(Market.Picture(url), width);
                    var loadedBrush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    // Frozen so the brush, made on a pool thread, can be used on the UI thread.
                    loadedBrush.Freeze();
                    launcher.OnUi(delegate
                    {
                        // Before a detail-size brush is stored, Xaml.KeepOnly is given the detail
                        // suffix and this key.
                        if (width == DetailPictureWidth)
                        {
                            Xaml.KeepOnly(pictures, k => k.EndsWith(DetailSuffix, StringComparison.Ordinal), key);
                        }
                        pictures[key] = loadedBrush;
                        ready();
                    });
                }
                catch (Exception)
                {
                    // The placeholder stays.
                }
            });
            return null;
        }

        // null if the game qualifies, else why it does not.
        private string MissingRequirement(MarketMod mod)
        {
            if (mod.RequiresSeltavo.Length == 0)
            {
                return null;
            }
            if (seltavo == null)
            {
                return "Needs the Seltavo patch " + mod.RequiresSeltavo + " or newer. This game has none.";
            }
            if (seltavo.Length > 0 && Market.CompareVersions(seltavo, mod.RequiresSeltavo) < 0)
            {
                return "Needs the Seltavo patch " + mod.RequiresSeltavo + " or newer. This game has " + seltavo + ".";
            }
            return null;
        }

        /// <summary>
        /// Redraws the detail pane and every action button for the selected mod from installed,
        /// ready, downloading, armed and busy; it runs after selection changes, list redraws and
        /// picture loads.
        /// </summary>
        private void ShowDetails()
        {
            MarketMod mod = Selected();
            ((FrameworkElement)Root.FindName("NoSelection")).Visibility = mod == null ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)Root.FindName("Details")).Visibility = mod == null ? Visibility.Collapsed : Visibility.Visible;
            if (mod == null)
            {
                return;
            }
            ((Border)Root.FindName("Picture")).Background = Picture(mod, DetailPictureWidth, delegate
            {
                MarketMod still = Selected();
                if (still != null && still.Image == mod.Image)
                {
                    ShowDetails();
                }
            }) ?? Xaml.Brush("Raised");
            Text("NameText", mod.Name);
            Text("ByText", Join(mod.Author.Length > 0 ? "by " + mod.Author : "", mod.Version.Length > 0 ? "version " + mod.Version : ""));
            // The list text can hold a literal backslash-n pair, which is turned into a real line
            // break here.
            Text("DescriptionText", (mod.Description.Length > 0 ? mod.Description : mod.Summary).Replace("\\n", "\n"));

            string inGame;
            bool installedNow = installed.TryGetValue(mod.Id, out inGame);
            var facts = (WrapPanel)Root.FindName("Facts");
            facts.Children.Clear();
            if (mod.Category.Length > 0)
            {
                facts.Children.Add(Fact(mod.Category));
            }
            if (mod.CanInstall)
            {
                facts.Children.Add(Fact(Market.Size(mod.Size)));
            }
            LocalDownload waiting;
            bool inReady = ready.TryGetValue(mod.Id, out waiting);
            if (mod.FromDownloads)
            {
                facts.Children.Add(Fact("Nexus Mods"));
            }
            if (installedNow)
            {
                facts.Children.Add(Fact(inGame.Length > 0 ? "Installed " + inGame : "Installed"));
            }
            if (mod.RequiresSeltavo.Length > 0)
            {
                facts.Children.Add(Fact("Seltavo " + mod.RequiresSeltavo + "+"));
            }

            string missing = MissingRequirement(mod);
            bool busyNow = busy != null;
            var note = (TextBlock)Root.FindName("NoteText");
            // For Downloads mods the note goes from an unmet requirement, to a file still
            // arriving, to instructions, to the ready file's name, size and date; the instructions
            // say it installs on its own only while the mod is armed.
            if (mod.FromDownloads)
            {
                note.Text = missing != null ? missing
                    : !inReady
                    ? downloading.ContainsKey(mod.Id)
                        ? Path.GetFileName(downloading.TryGetValue(mod.Id, out LocalDownload going) ? going.Path : "") + " is still downloading."
                        : "Download " + mod.NexusFile + " from Nexus Mods (log in first). The launcher finds it in Downloads"
                          + (armed.Contains(mod.Id) ? " and installs it." : ".")
                    : "In Downloads: " + Path.GetFileName(waiting.Path) + ", " + Market.Size(waiting.Size) + ", " + waiting.Time.ToString("d MMM yyyy") + ".";
            }
            else
            {
                note.Text = missing != null ? missing
                    : mod.CanInstall
                        ? "Downloads from " + Host(mod.Download) + ", checked before install."
                        : "Download it on " + Host(mod.Page) + ".";
            }
            note.Visibility = Visibility.Visible;

            // Button states: a Downloads mod not being installed gets Update, Installed, Install
            // from Downloads or Open on Nexus Mods; otherwise a page-only mod gets Open page, the
            // mod being installed shows Installing..., then come Update, Installed and Install.
            // Any other install running disables the enabled states.
            if (mod.FromDownloads && busy != mod.Id)
            {
                if (inReady && UpdateWaiting(mod))
                {
                    installButton.Content = "Update to " + waiting.Version + " from Downloads";
                }
                else if (installedNow)
                {
                    installButton.Content = "Installed";
                }
                else
                {
                    installButton.Content = inReady
                        ? "Install " + waiting.Version + " from Downloads"
                        : "Open on Nexus Mods";
                }
                // The Installed state is read back from the button text, so it stays disabled
                // whether or not a requirement is missing.
                installButton.IsEnabled = (string)installButton.Content != "Installed" && missing == null && !busyNow;
            }
            else if (!mod.CanInstall && !mod.FromDownloads)
            {
                installButton.Content = "Open page";
                installButton.IsEnabled = true;
            }
            else if (busy == mod.Id)
            {
                installButton.Content = "Installing...";
                installButton.IsEnabled = false;
            }
            else if (UpdateWaiting(mod))
            {
                installButton.Content = "Update to " + mod.Version;
                installButton.IsEnabled = missing == null && !busyNow;
            }
            else if (installedNow)
            {
                installButton.Content = "Installed";
                installButton.IsEnabled = false;
            }
            else
            {
                installButton.Content = "Install";
                installButton.IsEnabled = missing == null && !busyNow;
            }
            removeButton.Visibility = installedNow ? Visibility.Visible : Visibility.Collapsed;
            removeButton.IsEnabled = !busyNow;
            // The page button shows for a direct download, or for a Downloads mod only when the
            // install button is not already opening the page, so two buttons never do the same
            // thing.
            pageButton.Visibility = (mod.Page.Length > 0 && (mod.CanInstall
                || (mod.FromDownloads && (string)installButton.Content != "Open on Nexus Mods"))) ? Visibility.Visible : Visibility.Collapsed;
            chooseButton.Visibility = mod.FromDownloads ? Visibility.Visible : Visibility.Collapsed;
            chooseButton.IsEnabled = !busyNow;
            ((FrameworkElement)Root.FindName("ProgressPanel")).Visibility = busy == mod.Id ? Visibility.Visible : Visibility.Collapsed;
        }

        private static Border Fact(string text)
        {
            return new Border
            {
                BorderBrush = Xaml.Brush("LineStrong"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock { Text = text, Foreground = Xaml.Brush("Text2"), FontSize = 12 }
            };
        }

        private void Text(string name, string text)
        {
            ((TextBlock)Root.FindName(name)).Text = text;
        }

        private static string Host(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
        }

        /// <summary>
        /// Example: state "Putting files in place" with 5 of 20 gives "5 of 20 files" and a bar
        /// value of 0.25; any other state shows byte sizes, and a total of zero or less clears the
        /// numbers and sets the bar to 0.
        /// </summary>
        private void ShowProgress(string state, long done, long total)
        {
            // Copying files has no meaningful byte total, only a file count.
            bool filesOnly = state == "Putting files in place";
            Text("ProgressText", state);
            Text("ProgressNumbers", total <= 0 ? ""
                : filesOnly ? done + " of " + total + " files" : Market.Size(done) + " of " + Market.Size(total));
            ((ProgressBar)Root.FindName("Progress")).Value = total > 0 ? (double)done / total : 0;
        }

        /// <summary>
        /// Downloads the list's zip into the launcher's own Downloads folder and installs it on a
        /// worker thread. The game folder is read before the thread starts, so the install goes to
        /// the folder chosen when it began.
        /// </summary>
        private void Install(MarketMod mod)
        {
            if (busy != null || !launcher.EnsureGameFolder())
            {
                return;
            }
            if (Game.IsRunning())
            {
                launcher.Error("IGI 2 is running", "Close IGI 2 first.");
                return;
            }
            string game = launcher.GameFolder;
            string downloads = Path.Combine(Market.DataFolder, "Downloads");
            busy = mod.Id;
            // Progress starts against the list's size; the download callback then replaces it with
            // the totals it reports.
            ShowProgress("Downloading", 0, mod.Size);
            ShowDetails();
            launcher.Status("Downloading " + mod.Name + "...");
            new Thread(delegate ()
            {
                string problem = null;
                try
                {
                    string file = Market.Download(mod, downloads, delegate (long done, long total)
                    {
                        launcher.OnUi(delegate { ShowProgress("Downloading", done, total); });
                    });
                    launcher.OnUi(delegate { ShowProgress("Installing", mod.Size, mod.Size); });
                    // The downloaded zip is deleted whether or not the install succeeds.
                    try
                    {
                        Market.Install(game, mod, file);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
                catch (MarketException ex)
                {
                    problem = ex.Message;
                }
                catch (ModException ex)
                {
                    problem = ex.Message;
                }
                catch (IOException ex)
                {
                    problem = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    problem = ex.Message + "\n\nThe game folder may need administrator rights.";
                }
                catch (InvalidDataException ex)
                {
                    problem = "The download is not a readable zip file: " + ex.Message;
                }
                launcher.OnUi(delegate
                {
                    busy = null;
                    ReadInstalled();
                    if (problem != null)
                    {
                        launcher.Status("Could not install " + mod.Name + ".");
                        launcher.Error("Could not install " + mod.Name, problem);
                    }
                    else
                    {
                        launcher.Status(mod.Name + " " + mod.Version + " is installed and on.");
                    }
                });
            }) { IsBackground = true }.Start();
        }

        // Installs a mod from a zip on disk. Files from a different build
        // already in the game are asked about first.
        private void InstallFromZip(MarketMod mod, LocalDownload file, bool automatic)
        {
            if (busy != null || !launcher.EnsureGameFolder())
            {
                return;
            }
            if (Game.IsRunning())
            {
                if (automatic)
                {
                    launcher.Status(mod.NexusFile + " " + file.Version + " is downloaded. Close IGI 2 and install it from the Market.");
                }
                else
                {
                    launcher.Error("IGI 2 is running", "Close IGI 2 first.");
                }
                return;
            }
            string game = launcher.GameFolder;
            List<string> found = Market.Conflicts(game, mod);
            if (found.Count > 0 && !Dialog.Ask(launcher.Owner, "Install " + mod.Name + "?",
                        "This game has " + string.Join(", ", found.ToArray()) + " from a different Seltavo build. They may not work together.\n\nRemoving " + mod.Name + " later restores the game. Install anyway?"))
            {
                armed.Remove(mod.Id);
                ShowDetails();
                return;
            }
            armed.Remove(mod.Id);
            busy = mod.Id;
            ShowProgress("Unpacking", 0, 0);
            ShowDetails();
            launcher.Status("Installing " + mod.Name + " " + file.Version + " from " + Path.GetFileName(file.Path) + "...");
            new Thread(delegate ()
            {
                string problem = null;
                try
                {
                    // The zip is installed from where it lies and is not deleted afterwards; stage
                    // names from Market.Install reach ShowProgress, where one of them switches the
                    // numbers to a file count.
                    Market.Install(game, mod, file.Path, file.Version, "Downloads: " + Path.GetFileName(file.Path), "",
                        delegate (string stage, long done, long total)
                        {
                            launcher.OnUi(delegate { ShowProgress(stage, done, total); });
                        });
                }
                catch (MarketException ex)
                {
                    problem = ex.Message;
                }
                catch (ModException ex)
                {
                    problem = ex.Message;
                }
                catch (IOException ex)
                {
                    problem = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    problem = ex.Message + "\n\nThe game folder may need administrator rights.";
                }
                catch (InvalidDataException ex)
                {
                    problem = "The zip cannot be read: " + ex.Message;
                }
                launcher.OnUi(delegate
                {
                    busy = null;
                    ReadInstalled();
                    if (problem != null)
                    {
                        launcher.Status("Could not install " + mod.Name + ".");
                        launcher.Error("Could not install " + mod.Name, problem);
                    }
                    else
                    {
                        launcher.Status(mod.Name + " " + file.Version + " is installed and on.");
                    }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Lets the user pick a zip by hand. If Market.NexusVersion gives no version for the file
        /// name, the user must confirm and the install goes ahead with an empty version; an
        /// incomplete file is refused before anything is installed.
        /// </summary>
        private void ChooseZip(MarketMod mod)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose the " + mod.NexusFile + " zip",
                Filter = "Zip files (*.zip)|*.zip",
                InitialDirectory = Directory.Exists(DownloadsFolder) ? DownloadsFolder : null
            };
            if (dialog.ShowDialog(launcher.Owner) != true)
            {
                return;
            }
            string name = Path.GetFileName(dialog.FileName);
            string version = Market.NexusVersion(mod, name);
            if (version == null
                && !Dialog.Ask(launcher.Owner, "Use this file?", name + " does not look like " + mod.NexusFile + ". Install it as " + mod.Name + " anyway?"))
            {
                return;
            }
            if (!Market.Complete(dialog.FileName))
            {
                launcher.Error("Not ready", name + " is incomplete. Wait for the download to finish.");
                return;
            }
            var info = new FileInfo(dialog.FileName);
            InstallFromZip(mod, new LocalDownload { Path = dialog.FileName, Version = version ?? "", Size = info.Length, Time = info.LastWriteTime }, false);
        }

        /// <summary>
        /// Runs on the UI thread after a confirmation; the game folder is reread whether the
        /// removal worked or failed, so the pane shows what is really there.
        /// </summary>
        private void Remove(MarketMod mod)
        {
            if (busy != null || !launcher.HasGame)
            {
                return;
            }
            if (!Dialog.Ask(launcher.Owner, "Remove " + mod.Name + "?", "Its files are deleted and the game's own files come back."))
            {
                return;
            }
            try
            {
                Market.Remove(launcher.GameFolder, mod.Id);
                launcher.Status(mod.Name + " is removed.");
            }
            catch (ModException ex)
            {
                launcher.Error("Could not remove " + mod.Name, ex.Message);
            }
            catch (IOException ex)
            {
                launcher.Error("Could not remove " + mod.Name, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                launcher.Error("Could not remove " + mod.Name, ex.Message);
            }
            ReadInstalled();
        }

        /// <summary>
        /// Pages that Market.AllowedUrl rejects are ignored without any message.
        /// </summary>
        private void OpenPage(MarketMod mod)
        {
            if (Market.AllowedUrl(mod.Page))
            {
                System.Diagnostics.Process.Start(mod.Page);
            }
        }
    }
}
