/*
 * Builds the launcher's main window from a loaded XAML tree, creates one shared Launcher and one
 * view object per page, and wires the section and sub-tab radio buttons so that each selection
 * ends in Show, which puts a view into the Page control and toggles the three tab strips. Checked
 * events feed ShowServersTab, ShowModsTab and ShowSettingsTab, which read which sub-tab is checked
 * to pick the view. On load it locates the game folder, refreshes servers and clans, and runs
 * either an update check on a pool thread or an integrity check, with results posted back through
 * the dispatcher. The name box, the clan tag and the settings are kept in step: name edits are
 * debounced into a clan rename, and settings are saved before each game start and on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
	public sealed class MainWindow : Window
	{
		/// <summary>
		/// Shared by every view; its Status delegate writes to the status bar, and its
		/// FolderChanged, GameCrashed and GameStarting events are handled here.
		/// </summary>
		private readonly Launcher launcher;

		/// <summary>
		/// Loaded from MainWindow.xaml; every named control of the frame is looked up in it with
		/// Xaml.Find.
		/// </summary>
		private readonly FrameworkElement root;

		private readonly PlayView play;

		private readonly HomeView home;

		private readonly MarketView market;

		private readonly ModsView mods;

		private readonly MapsView maps;

		private readonly ConfigView config;

		/// <summary>
		/// Three ConfigView instances share one type and differ only by the Page value passed in
		/// the constructor.
		/// </summary>
		private readonly ConfigView graphicsPage;

		private readonly ConfigView controlsPage;

		private readonly HostView host;

		private readonly ReportsView reports;

		private readonly ClanDirectory clans;

		private readonly ClansView clansView;

		private readonly RadioButton navClans;

		private readonly TextBlock clanTagText;

		private readonly Border avatarLogo;

		/// <summary>
		/// Restarted on every keystroke in the name box, so RenameInClan runs only after 1.2
		/// seconds without further typing.
		/// </summary>
		private readonly DispatcherTimer renameTimer;

		/// <summary>
		/// Set while a rename request is outstanding; RenameInClan returns early while it is set,
		/// so at most one request is in flight.
		/// </summary>
		private bool renaming;

		/// <summary>
		/// Its Content is the view on screen; Show writes it, and Shown, OnKeyDown and
		/// GameFolderChanged compare against it.
		/// </summary>
		private readonly ContentControl page;

		private readonly TextBox nameBox;

		private readonly CheckBox windowedBox;

		private readonly TextBlock statusText;

		private readonly Button updateButton;

		private readonly TextBlock versionText;

		/// <summary>
		/// Returned by Links.Listen in OnSourceInitialized and disposed in OnClosing.
		/// </summary>
		private IDisposable linkListener;

		/// <summary>
		/// Blocks a second InstallUpdates call until the worker's result has been handled on the UI
		/// thread.
		/// </summary>
		private bool installingUpdate;

		private readonly RadioButton navMultiplayer;

		private readonly RadioButton navMods;

		private readonly RadioButton navSettings;

		/// <summary>
		/// Tab strips that Show makes visible only while one of their group's views is current.
		/// </summary>
		private readonly FrameworkElement modsTabs;

		private readonly FrameworkElement serverTabs;

		private readonly RadioButton tabHost;

		private readonly RadioButton tabMarket;

		private readonly RadioButton tabMaps;

		private readonly FrameworkElement settingsTabs;

		private readonly RadioButton tabReports;

		private readonly RadioButton tabGraphics;

		private readonly RadioButton tabControls;

		public MainWindow(Settings settings)
		{
			base.Title = "JalsaNex";
			base.Width = 1180.0;
			base.Height = 740.0;
			base.MinWidth = 980.0;
			base.MinHeight = 620.0;
			base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			base.Background = new SolidColorBrush((Color)Application.Current.Resources["WindowColor"]);
			base.UseLayoutRounding = true;
			base.FontFamily = new FontFamily("Segoe UI");
			base.FontSize = 13.0;
			base.Foreground = Xaml.Brush("Text2");
			TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
			// Replaces the system frame: the top 56 pixels act as the drag caption and the edges
			// as a 6 pixel resize border, while minimize, maximize and close are the custom
			// buttons wired below.
			WindowChrome.SetWindowChrome(this, new WindowChrome
			{
				CaptionHeight = 56.0,
				ResizeBorderThickness = new Thickness(6.0),
				GlassFrameThickness = new Thickness(0.0),
				CornerRadius = new CornerRadius(0.0),
				UseAeroCaptionButtons = false
			});
			// The root has to be loaded before any Xaml.Find call, and the launcher created before
			// the views, because each view takes it in its constructor.
			this.root = Xaml.Load<FrameworkElement>("MainWindow.xaml");
			base.Content = this.root;
			this.launcher = new Launcher(settings, this);
			// The delegate reads statusText each time it runs, so the field only has to be
			// assigned before the first status message.
			this.launcher.Status = delegate(string text)
			{
				this.statusText.Text = text;
			};
			this.launcher.FolderChanged += this.GameFolderChanged;
			this.launcher.GameCrashed += this.GameCrashed;
			this.page = Xaml.Find<ContentControl>(this.root, "Page");
			this.nameBox = Xaml.Find<TextBox>(this.root, "NameBox");
			this.windowedBox = Xaml.Find<CheckBox>(this.root, "WindowedBox");
			this.statusText = Xaml.Find<TextBlock>(this.root, "StatusText");
			this.updateButton = Xaml.Find<Button>(this.root, "UpdateButton");
			this.updateButton.Click += delegate(object a, RoutedEventArgs b)
			{
				this.InstallUpdates(settings);
			};
			Xaml.Find<Image>(this.root, "LogoImage").Source = Xaml.Picture("logo.png");
			this.versionText = Xaml.Find<TextBlock>(this.root, "VersionText");
			Xaml.Find<Image>(this.root, "HeaderImage").Source = Xaml.Picture("header.jpg");
			base.Icon = MainWindow.LoadAppIcon();
			this.navMultiplayer = Xaml.Find<RadioButton>(this.root, "NavMultiplayer");
			this.navMods = Xaml.Find<RadioButton>(this.root, "NavMods");
			this.navSettings = Xaml.Find<RadioButton>(this.root, "NavSettings");
			this.navClans = Xaml.Find<RadioButton>(this.root, "NavClans");
			this.clanTagText = Xaml.Find<TextBlock>(this.root, "ClanTagText");
			this.avatarLogo = Xaml.Find<Border>(this.root, "AvatarLogo");
			this.modsTabs = Xaml.Find<FrameworkElement>(this.root, "ModsTabs");
			this.serverTabs = Xaml.Find<FrameworkElement>(this.root, "ServerTabs");
			this.tabHost = Xaml.Find<RadioButton>(this.root, "TabHost");
			this.tabMarket = Xaml.Find<RadioButton>(this.root, "TabMarket");
			this.tabMaps = Xaml.Find<RadioButton>(this.root, "TabMaps");
			this.settingsTabs = Xaml.Find<FrameworkElement>(this.root, "SettingsTabs");
			this.tabReports = Xaml.Find<RadioButton>(this.root, "TabReports");
			this.tabGraphics = Xaml.Find<RadioButton>(this.root, "TabGraphics");
			this.tabControls = Xaml.Find<RadioButton>(this.root, "TabControls");
			// Name and window mode go in as delegates, so PlayView reads the current values at
			// each call. PlayView is created before clans is assigned, which is why PlayerName
			// guards against a null directory.
			this.play = new PlayView(this.launcher, this.PlayerName, this.Windowed);
			this.clans = new ClanDirectory(this.launcher);
			this.play.SetClans(this.clans);
			// ClansView gets the raw name box text, not PlayerName, plus OwnServer to find this
			// player's listed server.
			this.clansView = new ClansView(this.launcher, this.clans, () => this.nameBox.Text, this.OwnServer);
			this.clans.Changed += this.ShowClanTag;
			this.launcher.GameStarting += this.PrepareGame;
			this.clanTagText.MouseLeftButtonUp += delegate(object a, MouseButtonEventArgs b)
			{
				this.navClans.IsChecked = true;
			};
			this.market = new MarketView(this.launcher);
			this.mods = new ModsView(this.launcher);
			// A map chosen in the maps view switches to the server list and searches it for that
			// map.
			this.maps = new MapsView(this.launcher, this.Windowed, delegate(string map)
			{
				this.OpenTab("TabServers");
				this.play.Search(map);
			});
			this.config = new ConfigView(this.launcher, this.Windowed, ConfigView.Page.Game);
			this.graphicsPage = new ConfigView(this.launcher, this.Windowed, ConfigView.Page.Graphics);
			this.controlsPage = new ConfigView(this.launcher, this.Windowed, ConfigView.Page.Controls);
			this.host = new HostView(this.launcher, this.clans);
			this.reports = new ReportsView(this.launcher);
			// The home view gets StartGame and OpenTab directly; a server it picks opens the
			// server list with that server selected.
			this.home = new HomeView(this.launcher, this.play, this.Windowed, this.StartGame, this.OpenTab, delegate(ServerInfo info)
			{
				this.OpenTab("TabServers");
				this.play.Pick(info);
			});
			Xaml.Find<Button>(this.root, "HomeButton").Click += delegate(object a, RoutedEventArgs b)
			{
				this.ShowHome();
			};
			this.navMultiplayer.Checked += delegate(object a, RoutedEventArgs b)
			{
				this.ShowServersTab();
			};
			// A sub-tab's handler shows its view directly when the section is already checked,
			// since checking it again raises no Checked event. Otherwise it checks the section,
			// whose own handler shows the view. For example, clicking TabHost while on Mods checks
			// navMultiplayer, whose handler calls ShowServersTab, and that finds tabHost checked
			// and shows the host view.
			string[] serverTabNames = new string[]
			{
				"TabServers",
				"TabHost"
			};
			for (int i = 0; i < serverTabNames.Length; i++)
			{
				Xaml.Find<RadioButton>(this.root, serverTabNames[i]).Checked += delegate(object a, RoutedEventArgs b)
				{
					if (this.navMultiplayer.IsChecked == true)
					{
						this.ShowServersTab();
						return;
					}
					this.navMultiplayer.IsChecked = true;
				};
			}
			this.navMods.Checked += delegate(object a, RoutedEventArgs b)
			{
				this.ShowModsTab();
			};
			this.navSettings.Checked += delegate(object a, RoutedEventArgs b)
			{
				this.ShowSettingsTab();
			};
			this.navClans.Checked += delegate(object a, RoutedEventArgs b)
			{
				this.clansView.Activate();
				this.Show(this.clansView.Root);
			};
			string[] settingsTabNames = new string[]
			{
				"TabGame",
				"TabGraphics",
				"TabControls",
				"TabReports"
			};
			for (int j = 0; j < settingsTabNames.Length; j++)
			{
				Xaml.Find<RadioButton>(this.root, settingsTabNames[j]).Checked += delegate(object a, RoutedEventArgs b)
				{
					if (this.navSettings.IsChecked == true)
					{
						this.ShowSettingsTab();
						return;
					}
					this.navSettings.IsChecked = true;
				};
			}
			string[] modsTabNames = new string[]
			{
				"TabMods",
				"TabMarket",
				"TabMaps"
			};
			for (int k = 0; k < modsTabNames.Length; k++)
			{
				Xaml.Find<RadioButton>(this.root, modsTabNames[k]).Checked += delegate(object a, RoutedEventArgs b)
				{
					if (this.navMods.IsChecked == true)
					{
						this.ShowModsTab();
						return;
					}
					this.navMods.IsChecked = true;
				};
			}
			// Shows the home page at startup with all section buttons cleared.
			this.ShowHome();
			Xaml.Find<Button>(this.root, "PlayButton").Click += delegate(object a, RoutedEventArgs b)
			{
				this.StartGame();
			};
			Xaml.Find<Button>(this.root, "MinimizeButton").Click += delegate(object a, RoutedEventArgs b)
			{
				base.WindowState = WindowState.Minimized;
			};
			Xaml.Find<Button>(this.root, "MaximizeButton").Click += delegate(object a, RoutedEventArgs b)
			{
				base.WindowState = ((base.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized);
			};
			Xaml.Find<Button>(this.root, "CloseButton").Click += delegate(object a, RoutedEventArgs b)
			{
				base.Close();
			};
			// Assigned before the TextChanged handler is attached, so loading the saved name does
			// not start the rename timer.
			this.nameBox.Text = settings.Name;
			this.renameTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(1.2)
			};
			this.renameTimer.Tick += delegate(object a, EventArgs b)
			{
				this.RenameInClan();
			};
			// Every edit restarts the rename timer. Square brackets are then stripped and the
			// caret is shifted left by the number of brackets that were before it. For "ab[c" with
			// the caret at 4, one bracket precedes it, so the text becomes "abc" with the caret at
			// 3. Setting Text raises this handler again, but the second pass finds no brackets and
			// returns.
			this.nameBox.TextChanged += delegate(object a, TextChangedEventArgs b)
			{
				string text = this.nameBox.Text;
				this.renameTimer.Stop();
				this.renameTimer.Start();
				if (text.IndexOf('[') < 0 && text.IndexOf(']') < 0)
				{
					return;
				}
				int caret = this.nameBox.CaretIndex;
				int brackets = text.Substring(0, Math.Min(caret, text.Length)).Count((char c) => c == '[' || c == ']');
				this.nameBox.Text = text.Replace("[", "").Replace("]", "");
				this.nameBox.CaretIndex = Math.Max(0, Math.Min(caret - brackets, this.nameBox.Text.Length));
			};
			this.windowedBox.IsChecked = settings.Windowed;
			// Work that needs the window loaded runs here, in order: optional graphics fix
			// download, game folder lookup, server and clan refresh, Start menu and link
			// registration, then the update or integrity check.
			base.Loaded += delegate(object a, RoutedEventArgs b)
			{
				if (settings.GraphicsFix && !GraphicsFix.Cached)
				{
					// The download callback ignores its error argument and only activates the
					// graphics page.
					this.launcher.DownloadGraphicsFix(delegate(string error)
					{
						this.graphicsPage.Activate();
					});
				}
				this.launcher.FindGameFolder();
				this.play.RefreshServers();
				this.clans.Refresh();
				if (settings.StartMenuEntry)
				{
					this.AddToStartMenu();
					this.RegisterLinks();
				}
				// With auto update on, CheckUpdates runs the integrity check itself, so the
				// separate integrity check below is skipped.
				if (settings.AutoUpdate)
				{
					this.CheckUpdates(settings);
					return;
				}
				// An empty UpdateUrl falls back to the built-in address. The last argument gives
				// the integrity check a way to post its callbacks onto the UI dispatcher.
				Integrity.StartCheck((settings.UpdateUrl.Length > 0) ? settings.UpdateUrl : "https://api.modhub.example/patch/", settings.UpdateSerial, this.launcher.HasGame ? this.launcher.GameFolder : null, this.launcher.Status, delegate(Action callback)
				{
					base.Dispatcher.BeginInvoke(callback, new object[0]);
				});
			};
		}

		/// <summary>
		/// Takes the icon associated with the launcher executable and converts its handle into a
		/// frozen BitmapSource. A missing icon or any exception gives null.
		/// </summary>
		private static ImageSource LoadAppIcon()
		{
			try
			{
				using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Updater.LauncherExe))
				{
					if (icon == null)
					{
						return null;
					}
					BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
					bitmapSource.Freeze();
					return bitmapSource;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Values are read from settings and the launcher on the UI thread, so the pool thread
		/// works only with locals. On one of the listed exceptions the message is kept and the
		/// integrity check falls back to the manifest from Updater.LoadTrusted for the same serial
		/// and key.
		/// </summary>
		private void CheckUpdates(Settings settings)
		{
			string url = (settings.UpdateUrl.Length > 0) ? settings.UpdateUrl : "https://api.modhub.example/patch/";
			long seen = settings.UpdateSerial;
			string game = this.launcher.HasGame ? this.launcher.GameFolder : null;
			string exe = Updater.LauncherExe;
			ThreadPool.QueueUserWorkItem(delegate(object _)
			{
				Updater.AvailableUpdate result = null;
				string problem = null;
				try
				{
					result = Updater.Check(url, seen, game, exe, "RUNTMSAAAABx/fdAtbR+7wcgmrHteaOOsRd+4ZUVtt1P8b+AajR3UTcnD27Id1pSFMp9nIxH1lHygWoLEqxVmoZ7UBBOpk4I");
					if (result != null && result.Manifest != null)
					{
						Integrity.Last = Integrity.Check(game, result.Manifest);
					}
				}
				catch (Exception ex) when (ex is WebException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException || ex is InvalidDataException || ex is FormatException || ex is InvalidOperationException || ex is ArgumentException)
				{
					problem = ex.Message;
					Updater.Manifest manifest = Updater.LoadTrusted(seen, "RUNTMSAAAABx/fdAtbR+7wcgmrHteaOOsRd+4ZUVtt1P8b+AajR3UTcnD27Id1pSFMp9nIxH1lHygWoLEqxVmoZ7UBBOpk4I");
					if (manifest != null)
					{
						Integrity.Last = Integrity.Check(game, manifest);
					}
				}
				// Back on the UI thread, an integrity warning takes the status bar first.
				// Available items show the update button, for example "Update (launcher, maps)"
				// for two items, and the "Update available" status appears only when there is no
				// warning. Otherwise a problem message containing "signed" or "older" is reported
				// as refused.
				base.Dispatcher.BeginInvoke(new Action(delegate
				{
					string warning = (Integrity.Last != null) ? Integrity.Last.Warning() : null;
					if (warning != null)
					{
						this.launcher.Status(warning);
					}
					if (result != null && result.Items.Count > 0)
					{
						this.updateButton.Visibility = Visibility.Visible;
						this.updateButton.Content = "Update (" + string.Join(", ", result.Items.ToArray()) + ")";
						if (warning == null)
						{
							this.launcher.Status("Update available: " + string.Join(", ", result.Items.ToArray()) + ".");
							return;
						}
					}
					else if (problem != null && (problem.Contains("signed") || problem.Contains("older")))
					{
						this.launcher.Status("Update refused: " + problem);
					}
				}), new object[0]);
			});
		}

		/// <summary>
		/// Downloads and applies updates on a pool thread. The result is then handled on the UI
		/// thread in this order: applied items, then a waiting message, then an error, then
		/// "Already up to date".
		/// </summary>
		private void InstallUpdates(Settings settings)
		{
			if (this.installingUpdate)
			{
				return;
			}
			this.installingUpdate = true;
			this.updateButton.IsEnabled = false;
			this.launcher.Status("Downloading verified update...");
			string url = (settings.UpdateUrl.Length > 0) ? settings.UpdateUrl : "https://api.modhub.example/patch/";
			long seen = settings.UpdateSerial;
			string game = this.launcher.HasGame ? this.launcher.GameFolder : null;
			string exe = Updater.LauncherExe;
			ThreadPool.QueueUserWorkItem(delegate(object _)
			{
				Updater.Result result = null;
				string problem = null;
				try
				{
					result = Updater.Run(url, seen, game, exe, "RUNTMSAAAABx/fdAtbR+7wcgmrHteaOOsRd+4ZUVtt1P8b+AajR3UTcnD27Id1pSFMp9nIxH1lHygWoLEqxVmoZ7UBBOpk4I");
				}
				catch (Exception ex) when (ex is WebException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException || ex is InvalidDataException || ex is FormatException || ex is InvalidOperationException || ex is ArgumentException)
				{
					problem = ex.Message;
				}
				base.Dispatcher.BeginInvoke(new Action(delegate
				{
					this.installingUpdate = false;
					this.updateButton.IsEnabled = true;
					// The stored serial only moves forward. A result serial of 12 over a stored 10
					// saves 12, while 9 leaves 10 in place.
					if (result != null && result.Serial > settings.UpdateSerial)
					{
						settings.UpdateSerial = result.Serial;
						settings.Save();
					}
					if (result != null && result.Done.Count > 0)
					{
						this.updateButton.Visibility = Visibility.Collapsed;
						this.launcher.Status("Updated: " + string.Join(", ", result.Done.ToArray()) + ".");
						return;
					}
					if (result != null && result.Waiting != null)
					{
						this.launcher.Status(result.Waiting);
						return;
					}
					if (problem != null)
					{
						this.launcher.Status("Update failed: " + problem);
						return;
					}
					// Reached only when there is a result with no applied items and no waiting
					// message; the button is hidden because nothing is left to install.
					this.updateButton.Visibility = Visibility.Collapsed;
					this.launcher.Status("Already up to date.");
				}), new object[0]);
			});
		}

		/// <summary>
		/// Starts listening for links once the window handle exists. Each link is posted through
		/// BeginInvoke, so JoinLink runs on the UI thread.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			this.linkListener = Links.Listen(delegate(string link)
			{
				base.Dispatcher.BeginInvoke(new Action(delegate
				{
					this.JoinLink(link);
				}), new object[0]);
			});
		}

		/// <summary>
		/// Links that Links.Address cannot turn into an address are ignored. Otherwise the window
		/// is restored and brought forward, and the server list joins the address.
		/// </summary>
		public void JoinLink(string link)
		{
			string address = Links.Address(link);
			if (address == null)
			{
				return;
			}
			if (base.WindowState == WindowState.Minimized)
			{
				base.WindowState = WindowState.Normal;
			}
			this.Activate();
			this.OpenTab("TabServers");
			this.play.JoinAddress(address);
		}

		/// <summary>
		/// Registration failures caused by access, security or IO errors are dropped; any other
		/// exception is rethrown.
		/// </summary>
		private void RegisterLinks()
		{
			try
			{
				Links.Register(Assembly.GetExecutingAssembly().Location);
			}
			catch (Exception ex)
			{
				if (!(ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Searches the frame and then each view's name scope in a fixed order and returns the
		/// first match, so a name defined in two places resolves to the earlier one. Returns null
		/// when no scope has the name.
		/// </summary>
		public object Find(string name)
		{
			foreach (FrameworkElement view in new FrameworkElement[]
			{
				this.root,
				this.home.Root,
				this.play.Root,
				this.host.Root,
				this.market.Root,
				this.mods.Root,
				this.maps.Root,
				this.config.Root,
				this.graphicsPage.Root,
				this.controlsPage.Root,
				this.reports.Root,
				this.clansView.Root
			})
			{
				object found = view.FindName(name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public void UseClanLogo(string path)
		{
			this.clansView.UseLogo(path);
		}

		/// <summary>
		/// Empty when the clan message is empty; otherwise wrapped for appending, for example
		/// "recruiting" becomes " (recruiting)".
		/// </summary>
		public string ClanMessage
		{
			get
			{
				if (this.clansView.Message.Length <= 0)
				{
					return "";
				}
				return " (" + this.clansView.Message + ")";
			}
		}

		public FrameworkElement Shown
		{
			get
			{
				return (FrameworkElement)this.page.Content;
			}
		}

		/// <summary>
		/// Views are compared by reference with each view's Root. The home and clans views belong
		/// to no group, so all three tab strips are hidden for them.
		/// </summary>
		private void Show(FrameworkElement view)
		{
			this.page.Content = view;
			this.serverTabs.Visibility = ((view == this.play.Root || view == this.host.Root) ? Visibility.Visible : Visibility.Collapsed);
			this.modsTabs.Visibility = ((view == this.market.Root || view == this.mods.Root || view == this.maps.Root) ? Visibility.Visible : Visibility.Collapsed);
			this.settingsTabs.Visibility = ((view == this.config.Root || view == this.graphicsPage.Root || view == this.controlsPage.Root || view == this.reports.Root) ? Visibility.Visible : Visibility.Collapsed);
		}

		/// <summary>
		/// The status message appears only when StartMenu.Ensure returns true. IO, access and COM
		/// failures are dropped and anything else is rethrown.
		/// </summary>
		private void AddToStartMenu()
		{
			try
			{
				string location = Assembly.GetExecutingAssembly().Location;
				if (StartMenu.Ensure(StartMenu.Folder, location))
				{
					this.launcher.Status("Added to the Start menu as \"IGI 2 JalsaNex\".");
				}
			}
			catch (Exception ex)
			{
				if (!(ex is IOException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Unchecking all four section buttons means the next check of any of them raises Checked
		/// again and shows its view.
		/// </summary>
		private void ShowHome()
		{
			this.navMultiplayer.IsChecked = false;
			this.navMods.IsChecked = false;
			this.navSettings.IsChecked = false;
			this.navClans.IsChecked = false;
			this.home.Activate();
			this.Show(this.home.Root);
		}

		/// <summary>
		/// Server and mods tab names go to their own sections; any other name, such as TabGame or
		/// TabReports, is treated as a settings tab.
		/// </summary>
		private void OpenTab(string tab)
		{
			if (tab == "TabServers" || tab == "TabHost")
			{
				this.OpenTab(tab, this.navMultiplayer, this.ShowServersTab);
				return;
			}
			if (tab == "TabMods" || tab == "TabMarket" || tab == "TabMaps")
			{
				this.OpenTab(tab, this.navMods, this.ShowModsTab);
				return;
			}
			this.OpenTab(tab, this.navSettings, this.ShowSettingsTab);
		}

		/// <summary>
		/// Handles three cases. If both the tab and its section are checked, no Checked event would
		/// fire, so the view is shown directly. If only the tab is checked, checking the section
		/// runs the section's handler. Otherwise checking the tab runs the sub-tab handler, which
		/// shows the view or checks the section. From home with TabServers already checked,
		/// navMultiplayer was cleared by ShowHome, so it gets checked and ShowServersTab runs.
		/// </summary>
		private void OpenTab(string tab, RadioButton section, Action show)
		{
			RadioButton rb = Xaml.Find<RadioButton>(this.root, tab);
			if (rb.IsChecked == true && section.IsChecked == true)
			{
				show();
				return;
			}
			if (rb.IsChecked == true)
			{
				section.IsChecked = true;
				return;
			}
			rb.IsChecked = true;
		}

		/// <summary>
		/// Reports, graphics and controls are tested in that order; when none is checked, the game
		/// settings page is the default, so TabGame is never tested.
		/// </summary>
		private void ShowSettingsTab()
		{
			if (this.tabReports.IsChecked == true)
			{
				this.reports.Activate();
				this.Show(this.reports.Root);
				return;
			}
			if (this.tabGraphics.IsChecked == true)
			{
				this.graphicsPage.Activate();
				this.Show(this.graphicsPage.Root);
				return;
			}
			if (this.tabControls.IsChecked == true)
			{
				this.controlsPage.Activate();
				this.Show(this.controlsPage.Root);
				return;
			}
			this.config.Activate();
			this.Show(this.config.Root);
		}

		/// <summary>
		/// The host view is activated only after it is shown, and the play view is shown without
		/// any activation call.
		/// </summary>
		private void ShowServersTab()
		{
			if (this.tabHost.IsChecked == true)
			{
				this.Show(this.host.Root);
				this.host.Activate();
				return;
			}
			this.Show(this.play.Root);
		}

		/// <summary>
		/// The mods list is reloaded each time it is shown, instead of being activated like the
		/// market and maps views.
		/// </summary>
		private void ShowModsTab()
		{
			if (this.tabMarket.IsChecked == true)
			{
				this.market.Activate();
				this.Show(this.market.Root);
				return;
			}
			if (this.tabMaps.IsChecked == true)
			{
				this.maps.Activate();
				this.Show(this.maps.Root);
				return;
			}
			this.mods.Reload();
			this.Show(this.mods.Root);
		}

		/// <summary>
		/// While maximized the root gets a uniform margin and the maximize button shows a different
		/// glyph; both revert on any other state.
		/// </summary>
		protected override void OnStateChanged(EventArgs e)
		{
			base.OnStateChanged(e);
			this.root.Margin = ((base.WindowState == WindowState.Maximized) ? new Thickness(7.0) : new Thickness(0.0));
			((Button)this.root.FindName("MaximizeButton")).Content = ((base.WindowState == WindowState.Maximized) ? "\uE923" : "\uE922");
		}

		/// <summary>
		/// F5 refreshes servers only while the server list is the visible page, and is marked
		/// handled in that case.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.F5 && this.page.Content == this.play.Root)
			{
				this.play.RefreshServers();
				e.Handled = true;
			}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// The link listener is disposed before the settings are written.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (this.linkListener != null)
			{
				this.linkListener.Dispose();
				this.linkListener = null;
			}
			this.SaveSettings();
			base.OnClosing(e);
		}

		/// <summary>
		/// The name is saved without the clan tag and passed through Game.CleanName. Windowed saves
		/// only the checkbox, not the borderless setting.
		/// </summary>
		private void SaveSettings()
		{
			this.launcher.Settings.Name = Game.CleanName(Clans.BaseName(this.clans.Tag, this.nameBox.Text));
			this.launcher.Settings.Windowed = (this.windowedBox.IsChecked == true);
			this.play.SaveSettings();
			this.reports.SaveSettings();
			this.launcher.Settings.Save();
		}

		/// <summary>
		/// True when either the checkbox or the BorderlessWindowed setting is on.
		/// </summary>
		private bool Windowed()
		{
			return this.windowedBox.IsChecked == true || this.launcher.Settings.BorderlessWindowed;
		}

		/// <summary>
		/// Settings are saved first, so the launch and any later session use the current name and
		/// mode. The "Window" argument is passed only when Windowed is true.
		/// </summary>
		private void StartGame()
		{
			this.SaveSettings();
			this.launcher.Start("igi2.exe", this.Windowed() ? "Window" : "", "IGI 2 started.", true);
		}

		/// <summary>
		/// Runs whenever the launcher's folder changes. It clears cached map art, fills an empty
		/// name from the game's configured name, updates the version label, and tells each view.
		/// Mods reload only when that page is visible, and servers refresh only once the window has
		/// loaded.
		/// </summary>
		private void GameFolderChanged()
		{
			MapArt.Clear();
			if (this.launcher.HasGame)
			{
				if (this.nameBox.Text.Trim().Length == 0)
				{
					this.nameBox.Text = Game.ConfiguredName(this.launcher.GameFolder);
				}
				this.versionText.Text = MainWindow.Versions(this.launcher.GameFolder);
				this.versionText.ToolTip = this.launcher.GameFolder;
			}
			else
			{
				this.versionText.Text = "Game folder not set";
				this.versionText.ToolTip = "Settings, Game, Change folder";
			}
			this.config.GameFolderChanged();
			this.graphicsPage.GameFolderChanged();
			this.controlsPage.GameFolderChanged();
			this.market.GameFolderChanged();
			this.maps.GameFolderChanged();
			this.host.GameFolderChanged();
			this.home.GameFolderChanged();
			this.clans.WriteGameFile();
			if (this.page.Content == this.mods.Root)
			{
				// Other pages refresh when next shown, while the mods page is already on screen,
				// so it reloads now.
				this.mods.Reload();
			}
			if (base.IsLoaded)
			{
				this.play.RefreshServers();
			}
		}

		/// <summary>
		/// Combines the clan tag, the typed name and the registered clan name. When there is no
		/// directory or clan, null tag and name are passed.
		/// </summary>
		private string PlayerName()
		{
			MyClan mine = this.clans == null ? null : this.clans.Mine;
			return Clans.FullName((mine == null) ? null : mine.Clan.Tag, this.nameBox.Text, (mine == null) ? null : mine.Name);
		}

		/// <summary>
		/// Returns the first server in the play list that has a listed address, or null when none
		/// does.
		/// </summary>
		private string OwnServer()
		{
			foreach (ServerInfo serverInfo in this.play.Servers)
			{
				if (serverInfo.ListedAddress != null)
				{
					return serverInfo.ListedAddress.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// Runs on each clan change. The tag is shown as "[tag]" or hidden, and the clan logo
		/// replaces the avatar glyph when there is one. The name is then reduced to its base part
		/// and cut to the new MaxLength. With a limit of 10, "Commander X1" becomes "Commander "
		/// and then "Commander". Text is set only when it differs, because each assignment raises
		/// TextChanged and restarts the rename timer.
		/// </summary>
		private void ShowClanTag()
		{
			string tag = this.clans.Tag;
			this.clanTagText.Text = ((tag == null) ? "" : ("[" + tag + "]"));
			this.clanTagText.Visibility = ((tag == null) ? Visibility.Collapsed : Visibility.Visible);
			Brush logo = (this.clans.Mine == null) ? null : this.clans.Logo(this.clans.Mine.Clan);
			this.avatarLogo.Background = logo;
			this.avatarLogo.Visibility = ((logo != null) ? Visibility.Visible : Visibility.Collapsed);
			Xaml.Find<TextBlock>(this.root, "AvatarGlyph").Visibility = ((logo != null) ? Visibility.Collapsed : Visibility.Visible);
			string name = Clans.BaseName(tag, this.nameBox.Text);
			this.nameBox.MaxLength = Clans.MaxBaseName(tag, (this.clans.Mine == null) ? null : this.clans.Mine.Name);
			if (name.Length > this.nameBox.MaxLength)
			{
				name = name.Substring(0, this.nameBox.MaxLength).TrimEnd();
			}
			if (this.nameBox.Text != name)
			{
				this.nameBox.Text = name;
			}
		}

		/// <summary>
		/// Runs as the game starts. The full name is written into the game's configuration, with IO
		/// and access failures ignored. The clan file is rewritten, and any pending rename is sent
		/// at once instead of waiting for the timer.
		/// </summary>
		private void PrepareGame()
		{
			string name = this.PlayerName();
			try
			{
				Game.SetConfiguredName(this.launcher.GameFolder, name);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			this.clans.WriteGameFile();
			this.RenameInClan();
		}

		/// <summary>
		/// The timer is stopped first so a pending tick does not repeat the request. Nothing is
		/// sent without a clan, while a request is in flight, or when the base name is empty or
		/// equals the registered one.
		/// </summary>
		private void RenameInClan()
		{
			this.renameTimer.Stop();
			MyClan mine = this.clans.Mine;
			if (mine == null || this.renaming)
			{
				return;
			}
			string name = Clans.BaseName(mine.Clan.Tag, this.PlayerName());
			if (name.Length == 0 || name == Clans.BaseName(mine.Clan.Tag, mine.Name))
			{
				return;
			}
			this.renaming = true;
			// On success the answer updates the directory and the new registered name is reported.
			// On failure the message uses the name captured in mine before the call.
			this.clans.Run("rename", new Dictionary<string, object>
			{
				{
					"player",
					name
				}
			}, delegate(Dictionary<string, object> answer)
			{
				this.renaming = false;
				this.clans.Use(answer, null);
				this.launcher.Status("Your clan name is now " + Clans.RegisteredGameName(this.clans.Tag, this.clans.Mine.Name) + ".");
			}, delegate(ClanException error)
			{
				this.renaming = false;
				this.launcher.Status("Your clan name stays " + Clans.RegisteredGameName(mine.Clan.Tag, mine.Name) + ": " + error.Message);
			});
		}

		/// <summary>
		/// The plugin is looked up under the game folder, and its version is read only when the
		/// file exists. The two parts are joined with three spaces.
		/// </summary>
		private static string Versions(string game)
		{
			string plugin = Path.Combine(game, "plugins\\igi2_unified.dll");
			string seltavo = File.Exists(plugin) ? Mods.SeltavoVersion(plugin) : null;
			string exe = Game.ExeVersion(game);
			// For exe version "1.0" and a plugin with an empty version, this gives "IGI 2 1.0
			// Seltavo patch". Without the plugin file it gives "IGI 2 1.0".
			string versions = (exe.Length > 0) ? ("IGI 2 " + exe) : "";
			if (seltavo != null)
			{
				versions = versions + ((versions.Length > 0) ? "   " : "") + "Seltavo " + ((seltavo.Length > 0) ? seltavo : "patch");
			}
			return versions;
		}

		/// <summary>
		/// Restores a minimized window and asks whether to report the crash. TabReports is checked
		/// before navSettings, so whichever Checked handler runs, ShowSettingsTab finds reports
		/// selected. The second assignment does nothing when the first already checked the section.
		/// The report is then prepared with the crash data.
		/// </summary>
		private void GameCrashed(CrashInfo crash)
		{
			this.launcher.Status("IGI 2 closed with an error: " + crash.Summary);
			if (base.WindowState == WindowState.Minimized)
			{
				base.WindowState = WindowState.Normal;
			}
			if (Dialog.Ask(this, "IGI 2 closed with an error", crash.Summary + "\n\nReport it to the Seltavo team? You can check the report first."))
			{
				this.tabReports.IsChecked = true;
				this.navSettings.IsChecked = true;
				this.reports.Prepare(crash);
			}
		}
	}
}
