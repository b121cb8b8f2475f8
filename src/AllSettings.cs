using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;

namespace JalsaNex
{
    /// <summary>
    /// One key of one section of one file. Loaded is the value as read, and Value is the one being
    /// edited.
    /// </summary>
    public sealed class SettingRow : INotifyPropertyChanged
    {
        private string value;
        public IniFile File;
        public string Section;
        public string Loaded;
        public string Default;
        public string Group { get; set; }
        public string Key { get; set; }
        public string Description { get; set; }
        public string DefaultText { get; set; }
        public Visibility ResetVisibility { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                var changed = PropertyChanged;
                if (changed != null)
                {
                    changed(this, new PropertyChangedEventArgs("Value"));
                    // ChangedOpacity is derived from the value, so it is raised too, and the
                    // marker follows each edit.
                    changed(this, new PropertyChangedEventArgs("ChangedOpacity"));
                }
            }
        }

        /// <summary>
        /// Surrounding spaces do not count, and null equals empty. So Loaded " 5" and Value "5 "
        /// are unchanged and are not written.
        /// </summary>
        public bool Changed { get { return (value ?? "").Trim() != (Loaded ?? "").Trim(); } }

        public double ChangedOpacity { get { return Changed ? 1 : 0; } }
    }

    // One box apiece value, grouped by the file that holds it and by its section, filtered as the
    // search changes, and decorated with the comment the server's own file carries above the key.
    // Only a value that differs from the one loaded is written, so a setting that was never
    // touched is not planted in the file just because someone opened this window.
    internal sealed class AllSettingsWindow : Window
    {
        private readonly TextBox searchBox;
        private readonly ListCollectionView view;
        private readonly List<SettingRow> rows = new List<SettingRow>();
        private readonly List<IniFile> files = new List<IniFile>();

        public AllSettingsWindow(string game, string[] names)
        {
            Title = "All settings";
            Width = 980;
            Height = 680;
            MinWidth = 700;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = Xaml.Brush("Text2");
            Background = new SolidColorBrush((Color)Application.Current.Resources["WindowColor"]);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 76,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });
            foreach (var name in names)
            {
                var path = Path.Combine(game, name);
                if (!File.Exists(path)) continue;
                var ini = IniFile.Load(path);
                files.Add(ini);
                foreach (var entry in ini.Entries())
                {
                    rows.Add(new SettingRow
                    {
                        File = ini,
                        Section = entry.Section,
                        // The file is part of the group, so sections that turn up in more than one
                        // file keep their own heading and their own values.
                        Group = name + "   [" + entry.Section + "]",
                        Key = entry.Key,
                        Description = entry.Description,
                        Value = entry.Value,
                        Loaded = entry.Value,
                        Default = entry.Default,
                        DefaultText = entry.Default == null ? "" : "Default " + entry.Default,
                        ResetVisibility = entry.Default == null ? Visibility.Collapsed : Visibility.Visible
                    });
                }
            }
            var root = Xaml.Load<FrameworkElement>("AllSettings.xaml");
            Content = root;
            var list = Xaml.Find<ListBox>(root, "SettingList");
            searchBox = Xaml.Find<TextBox>(root, "SearchBox");
            view = new ListCollectionView(rows);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            view.Filter = Matches;
            list.ItemsSource = view;
            searchBox.TextChanged += delegate { view.Refresh(); };
            list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                var clicked = e.OriginalSource as Button;
                var row = clicked == null ? null : clicked.DataContext as SettingRow;
                // The handler sits on the list and catches clicks bubbling up from every row. Only
                // a button tagged "reset" acts, and only when a default is known.
                if (row != null && "reset".Equals(clicked.Tag) && row.Default != null) row.Value = row.Default;
            }));
            Xaml.Find<Button>(root, "SaveButton").Click += delegate { Save(); };
            Xaml.Find<Button>(root, "CancelButton").Click += delegate { DialogResult = false; };
            Xaml.Find<Button>(root, "CloseButton").Click += delegate { DialogResult = false; };
        }

        private bool Matches(object item)
        {
            // Any match counts for a matching section, so a player who remembers the word but not
            // which file it lives in still finds every label around it, not just the one line.
            var row = (SettingRow)item;
            // The search is trimmed, so spaces alone show every row. Because the group holds the
            // file and section names, typing one of them shows the whole group.
            var text = searchBox.Text.Trim();
            if (text.Length == 0) return true;
            return row.Key.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                row.Group.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                row.Description.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Nothing reaches the disk unless every changed row passes the check. Each touched file is
        /// then written once, and untouched files are not rewritten.
        /// </summary>
        private void Save()
        {
            var touched = new HashSet<IniFile>();
            var passed = new List<SettingRow>();
            foreach (var row in rows)
            {
                if (!row.Changed) continue;
                var value = row.Value.Trim();
                // A line break would end the entry in the file, and a semicolon starts an ini
                // comment, so either would cut the value.
                if (value.IndexOfAny(new[] { '\r', '\n', ';' }) >= 0)
                {
                    Dialog.Show(this, "Not saved", row.Key + ": no line breaks or semicolons.");
                    return;
                }
                passed.Add(row);
            }
            // Set only once every changed row has passed, so a refused save leaves no value in
            // the files held in memory.
            foreach (var row in passed)
            {
                row.File.Set(row.Section, row.Key, row.Value.Trim());
                touched.Add(row.File);
            }
            try
            {
                // If a later file fails, the earlier files stay saved and the window stays open.
                foreach (var ini in touched) ini.Save();
                DialogResult = true;
            }
            catch (IOException exception) { Dialog.Show(this, "Not saved", exception.Message); }
            catch (UnauthorizedAccessException exception) { Dialog.Show(this, "Not saved", exception.Message); }
        }
    }
}
