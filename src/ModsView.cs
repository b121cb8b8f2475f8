/*
 * Builds the Mods page from what Mods.LoadMods and Mods.LoadPlugins report for the game folder,
 * plus a free camera row that appears only when a particular ini file exists under plugins. Every
 * row sits in the rows list, and the ListBox shows a grouped, filtered copy chosen by the current
 * kind chip. Reload is the hub: the row switches, the chips, dropped or picked files and the
 * constructor's wiring all lead back to it. Reload rebuilds rows and chips, puts the old selection
 * back by Key, and refreshes the details pane through ShowDetails. The row switches reach
 * SwitchClicked as Click events that bubble up to the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace JalsaNex
{
    // The Mods page: shows what is there and switches mods and plugins on and off.
    internal sealed class ModsView
    {
        /// <summary>
        /// The page's loaded XAML tree, which the owner puts on screen.
        /// </summary>
        public readonly FrameworkElement Root;

        private readonly Launcher launcher;
        private readonly ListBox list;
        private readonly TextBlock emptyText;
        private readonly ItemsControl kindChips;
        /// <summary>
        /// Holds every row whatever the filter, so the chip list and the empty message both look at
        /// all of it.
        /// </summary>
        private readonly List<ModRow> rows = new List<ModRow>();
        /// <summary>
        /// Empty means All; otherwise it is a kind name that at least one row has, because
        /// BuildKindChips resets it when none does.
        /// </summary>
        private string kind = "";

        /// <summary>
        /// A single shared instance marks the free camera row; Key, SwitchClicked and ShowDetails
        /// test only its type.
        /// </summary>
        private static readonly FreeCamOption FreeCam = new FreeCamOption();

        private const string ModGroup = "MODS";
        private const string PluginGroup = "PLUGINS";
        private const string SinglePlayerGroup = "SINGLE PLAYER";

        private const string FreeCamHelp =
            "In single player, F7 lets the camera leave you: W A S D fly where you look, Space up, " +
            "C down, Shift faster, Alt slower, the mouse turns it. The HUD and you are gone from view meanwhile.\n\n" +
            "F7 again puts you where the camera is: standing on the ground under it, or, high in the air, " +
            "dropping from there without fall damage. With no ground under the camera you stay where you were.\n\n" +
            "Not in multiplayer. Changes take effect the next time IGI 2 starts; the Seltavo patch 1.0.187 or newer does it.";

        private const string Help = "Mods: folders or .zips in the mods folder, laid out like the game folder.\nPlugins: DLLs in the plugins folder.\nDrop files on the list to add them. Close IGI 2 first.";

        public ModsView(Launcher launcher)
        {
            this.launcher = launcher;
            // The Find calls below look up elements by their XAML names, so renaming one in
            // ModsView.xaml breaks this lookup.
            Root = Xaml.Load<FrameworkElement>("ModsView.xaml");
            list = Xaml.Find<ListBox>(Root, "ItemList");
            emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
            list.SelectionChanged += (a, b) => ShowDetails();
            // CheckBox derives from ButtonBase, so the row switches' clicks bubble to this
            // handler; SwitchClicked ignores every other button by checking its Tag.
            list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(SwitchClicked));
            list.Drop += (sender, e) =>
            {
                // Drops that carry no file paths are ignored.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) Add((string[])e.Data.GetData(DataFormats.FileDrop));
            };
            Xaml.Find<Button>(Root, "AddButton").Click += (a, b) => AddWithDialog();
            Xaml.Find<Button>(Root, "FolderButton").Click += (a, b) => OpenFolder();
            kindChips = Xaml.Find<ItemsControl>(Root, "KindChips");
            // Until the owner calls Reload the list stays empty and the pane shows the general
            // help.
            ShowDetails();
        }

        // Reads the mods and plugins again and rebuilds the list, keeping the selection.
        public void Reload()
        {
            // The key is taken before rows is cleared, because the old row object will not be in
            // the new list.
            ModRow old = list.SelectedItem as ModRow;
            string oldKey = old == null ? null : Key(old.Item);
            rows.Clear();
            if (launcher.HasGame)
            {
                string folder = launcher.GameFolder;
                // Which mod each file belongs to, to say where an installed plugin came from.
                Dictionary<string, string> fileOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ModInfo mod in Mods.LoadMods(folder))
                {
                    // Only enabled mods are recorded as owners, and a later mod listing the same
                    // file overwrites an earlier one.
                    if (mod.Enabled) foreach (string file in mod.Files) fileOwner[file] = mod.Name;
                    List<string> kinds = Mods.Kinds(mod);
                    rows.Add(new ModRow
                    {
                        Group = ModGroup, Name = mod.Name, Kinds = kinds,
                        Sub = Join(string.Join(", ", kinds.ToArray()), Join(mod.Version.Length > 0 ? "version " + mod.Version : "", mod.Author.Length > 0 ? "by " + mod.Author : "")),
                        Right = mod.Files.Count + (mod.Files.Count == 1 ? " file" : " files"),
                        Icon = "\uE7B8", On = mod.Enabled, Item = mod
                    });
                }
                foreach (PluginInfo plugin in Mods.LoadPlugins(folder))
                {
                    string owner;
                    // Files are matched as "plugins\" plus the DLL name; with no enabled owner,
                    // the plugin's own note is shown instead.
                    string from = fileOwner.TryGetValue("plugins\\" + plugin.FileName, out owner) ? "from the mod " + owner : plugin.Note;
                    rows.Add(new ModRow
                    {
                        Group = PluginGroup, Name = plugin.FileName, Kinds = new List<string> { "Plugins" },
                        Sub = Join(from, plugin.Version), Right = plugin.Enabled ? "" : "in _disabled",
                        Icon = "\uE943", On = plugin.Enabled, Item = plugin
                    });
                }
                // The free camera row exists only while this ini file is present in the plugins
                // folder.
                if (File.Exists(Path.Combine(folder, "plugins\\igi2_unified.ini")))
                {
                    rows.Add(new ModRow
                    {
                        Group = SinglePlayerGroup, Name = "True free camera", Kinds = new List<string>(),
                        Sub = "F7: fly the camera, no HUD, you vanish  ·  F7 again: you are put there",
                        Right = "F7", Icon = "\uE722", On = FreeCamOption.IsOn(folder), Item = FreeCam
                    });
                }
            }
            // The chips are built before filtering because BuildKindChips may reset kind to All,
            // for example after the last mod of the chosen kind is removed.
            BuildKindChips();
            // FindAll makes a new list, so the view filters a copy and rows stays whole.
            ListCollectionView view = new ListCollectionView(rows.FindAll(r => kind.Length == 0 || r.Kinds.Contains(kind)));
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            list.ItemsSource = view;
            // Setting ItemsSource drops the old selection; when no row has the old key, nothing
            // ends up selected.
            foreach (ModRow row in rows) if (Key(row.Item) == oldKey) list.SelectedItem = row;
            // The empty message checks all rows, not the filtered ones, which never comes out
            // empty because kind is always held by some row or is All.
            emptyText.Text = !launcher.HasGame ? "Pick the game folder first." : rows.Count == 0 ? "No mods or plugins yet. Drop a .zip here or press Add mod." : "";
            ShowDetails();
        }
        // The filter above the list: the kinds that are installed, plus All.
        private void BuildKindChips()
        {
            HashSet<string> has = new HashSet<string>();
            foreach (ModRow row in rows) foreach (string k in row.Kinds) has.Add(k);
            if (!has.Contains(kind)) kind = "";
            List<RadioButton> chips = new List<RadioButton>();
            // The empty string comes first and becomes the All chip; other chips follow
            // Mods.KindOrder, so a kind missing from that order gets no chip.
            foreach (string k in new[] { "" }.Concat(Mods.KindOrder))
            {
                if (k.Length > 0 && !has.Contains(k)) continue;
                // IsChecked is set before the Checked handler is attached, so building the chips
                // does not set off another Reload.
                RadioButton chip = new RadioButton { Content = k.Length > 0 ? k : "All", Style = Xaml.Style("ChipChoice"), GroupName = "ModKind", IsChecked = k == kind };
                // Each chip keeps its own k; choosing it stores the kind and rebuilds the whole
                // page.
                chip.Checked += (a, b) => { kind = k; Reload(); };
                chips.Add(chip);
            }
            kindChips.ItemsSource = chips;
            // has never holds the All entry, so the chips show only when rows span two or more
            // real kinds.
            kindChips.Visibility = has.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        private static string Join(string a, string b)
        {
            return a.Length > 0 && b.Length > 0 ? a + "  ·  " + b : a + b;
        }
        // One key per row, so a refresh can put the selection back where it was.
        private static string Key(object item)
        {
            // The prefixes keep a mod id and a plugin file name from ever producing the same key.
            if (item is FreeCamOption) return "freecam";
            ModInfo m = item as ModInfo;
            if (m != null) return "mod:" + m.Id;
            PluginInfo p = item as PluginInfo;
            if (p != null) return "plugin:" + p.FileName;
            return null;
        }

        // The switch on each row: turns a mod, a plugin or the free camera on or off.
        private void SwitchClicked(object sender, RoutedEventArgs e)
        {
            CheckBox box = e.OriginalSource as CheckBox;
            // Only a CheckBox tagged "toggle" is a row switch; clicks are ignored while no game
            // folder is set.
            if (box == null || !"toggle".Equals(box.Tag) || !launcher.HasGame) return;
            ModRow row = box.DataContext as ModRow;
            if (row == null) return;
            // By the time the click bubbles here the box has already flipped, so its new state is
            // what the user wants; an unset state counts as off.
            bool on = box.IsChecked == true;
            string folder = launcher.GameFolder;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                ModInfo mod = row.Item as ModInfo;
                PluginInfo plugin = row.Item as PluginInfo;
                if (mod != null)
                {
                    if (on) Mods.Enable(folder, mod); else Mods.Disable(folder, mod);
                    launcher.Status(mod.Name + (on ? " is on." : " is off."));
                }
                else if (plugin != null)
                {
                    // The wait cursor is cleared before the question box appears; saying no
                    // reloads so the switch shows the plugin's real state again.
                    Mouse.OverrideCursor = null;
                    if (!on && plugin.FileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase)
                        && !Dialog.Ask(launcher.Owner, "Turn off the Seltavo patch?", "Its fixes, settings and multiplayer changes stop."))
                    { Reload(); return; }
                    // A plugin turned off is moved into plugins\_disabled, as the status line
                    // below reports.
                    Mods.SetPluginEnabled(folder, plugin, on);
                    launcher.Status(plugin.FileName + (on ? " is on." : " is off (moved to plugins\\_disabled)."));
                }
                else if (row.Item is FreeCamOption)
                {
                    FreeCamOption.Set(folder, on);
                    launcher.Status(on
                        ? "True free camera is on: F7 in single player, from the next start of IGI 2."
                        : "True free camera is off.");
                }
            }
            catch (ModException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message); }
            catch (IOException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message); }
            catch (UnauthorizedAccessException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message + "\n\nThe game folder may need administrator rights."); }
            finally { Mouse.OverrideCursor = null; }
            // Reached after success or a caught failure, so the switches always end up matching
            // the files on disk.
            Reload();
        }

        // What is in the box on the right: the chosen thing, or a note on how mods work.
        private void ShowDetails()
        {
            ModRow row = list.SelectedItem as ModRow;
            // The text blocks are looked up again on every call.
            TextBlock title = Xaml.Find<TextBlock>(Root, "TitleText"), meta = Xaml.Find<TextBlock>(Root, "MetaText"), body = Xaml.Find<TextBlock>(Root, "BodyText");
            TextBlock head = Xaml.Find<TextBlock>(Root, "FilesHead"), files = Xaml.Find<TextBlock>(Root, "FilesText");
            ModInfo mod = row == null ? null : row.Item as ModInfo;
            PluginInfo plugin = row == null ? null : row.Item as PluginInfo;
            // The file list heading is shown only for mods; for other rows the file text is also
            // emptied.
            head.Visibility = mod != null ? Visibility.Visible : Visibility.Collapsed;
            files.Text = "";
            if (mod != null)
            {
                title.Text = mod.Name;
                meta.Text = Join(Join(mod.Version.Length > 0 ? "Version " + mod.Version : "", mod.Author.Length > 0 ? "by " + mod.Author : ""), mod.Enabled ? "on" : "off");
                body.Text = (mod.Description.Length > 0 ? mod.Description.Trim() + "\n\n" : "") + "Folder: " + mod.Folder;
                StringBuilder list = new StringBuilder();
                // At most 300 names are listed: a mod with 450 files shows its first 300 followed
                // by "...".
                for (int i = 0; i < mod.Files.Count && i < 300; i++) list.AppendLine(mod.Files[i]);
                if (mod.Files.Count > 300) list.AppendLine("...");
                files.Text = list.ToString();
            }
            else if (plugin != null)
            {
                title.Text = plugin.FileName;
                meta.Text = Join(Join(plugin.Note, plugin.Version), plugin.Enabled ? "on" : "off");
                body.Text = "File: " + plugin.Path;
            }
            else if (row != null && row.Item is FreeCamOption)
            {
                title.Text = "True free camera";
                // On/off here comes from the row, as it was read at the last Reload.
                meta.Text = Join("Single player  ·  F7", row.On ? "on" : "off");
                body.Text = FreeCamHelp;
            }
            else
            {
                title.Text = "Mods";
                meta.Text = "How they work";
                body.Text = Help;
            }
        }

        // Adding: each file goes through Mods.Import, and one bad file does not stop the rest.
        private void AddWithDialog()
        {
            // Stops when the launcher has no game folder and none is chosen.
            if (!launcher.EnsureGameFolder()) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Add a mod or a plugin",
                Filter = "Mods and plugins (*.zip, *.dll)|*.zip;*.dll|All files (*.*)|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(launcher.Owner) == true) Add(dialog.FileNames);
        }
        private void Add(string[] paths)
        {
            if (paths == null || !launcher.EnsureGameFolder()) return;
            List<string> added = new List<string>();
            foreach (string file in paths)
            {
                string trouble = null;
                // Import returns the name that goes into the success message.
                try { added.Add(Mods.Import(launcher.GameFolder, file)); }
                catch (ModException ex) { trouble = ex.Message; }
                catch (IOException ex) { trouble = ex.Message; }
                catch (InvalidDataException ex) { trouble = Path.GetFileName(file) + " is not a readable .zip file: " + ex.Message; }
                catch (UnauthorizedAccessException ex) { trouble = ex.Message; }
                // Each failure gets its own error message, and the loop moves on to the next file.
                if (trouble != null) launcher.Error("Could not add " + Path.GetFileName(file), trouble);
            }
            // Only the files that were added are named; the message is skipped when none were.
            if (added.Count > 0) launcher.Status("Added " + string.Join(", ", added.ToArray()) + ". Switch it on to use it.");
            Reload();
        }
        private void OpenFolder()
        {
            if (!launcher.EnsureGameFolder()) return;
            string folder = Mods.ModsRoot(launcher.GameFolder);
            // CreateDirectory does nothing when the folder already exists; it makes sure there is
            // a folder for Process.Start to open.
            Directory.CreateDirectory(folder);
            Process.Start(folder);
        }
    }
}
