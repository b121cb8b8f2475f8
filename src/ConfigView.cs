/*
 * Builds one settings page of the launcher (game, graphics or controls) from a shared XAML layout
 * and keeps it in step with the files in the game folder. The constructor picks the rows for the
 * page. Each row factory wraps a control in an Option that records its ini section and key, or its
 * config.qvm function and argument, and adds it to options. Reload reads every Option's value from
 * disk, fills the controls through Show and rebuilds the key binding list. Current turns a control
 * back into the file's text form, Changed compares that with what was loaded, and Dirty drives the
 * Save and Undo buttons. Save writes only changed values and then calls Reload, while the
 * renderer, borderless and launcher switches skip Option and apply their settings at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalsaNex
{
    sealed partial class ConfigView
    {
        /// <summary>
        /// Chooses which rows the constructor builds; Controls also hooks the key capture handlers
        /// onto Root.
        /// </summary>
        public enum Page { Game, Graphics, Controls }

        const string PatchFile = "IGI2Patch.ini";
        const string SeltavoFile = "plugins\\igi2_unified.ini";
        const string GameFile = "config.qvm";
        /// <summary>
        /// Marker key for the resolution row: ReadGame and Save treat it as two arguments, width
        /// and height, instead of one argument index.
        /// </summary>
        const string Resolution = "resolution";
        /// <summary>
        /// Order matters: the renderer combo box lists these kinds in this order, and its
        /// SelectedIndex is mapped back through this array.
        /// </summary>
        static readonly Renderer.Kind[] RendererKinds = {
            Renderer.Kind.Sachal, Renderer.Kind.Voodoo, Renderer.Kind.Direct3D8 };

        public readonly FrameworkElement Root;
        readonly Launcher launcher;
        /// <summary>
        /// Called when the level editor starts, to decide whether the windowed argument is added.
        /// </summary>
        readonly Func<bool> windowed;
        readonly Page page;
        /// <summary>
        /// Parsed config.qvm of the current folder; null when there is no folder, no file, or
        /// loading it failed.
        /// </summary>
        GameConfig gameConfig;
        /// <summary>
        /// Message shown in the binding list in place of bindings when config.qvm could not be
        /// read.
        /// </summary>
        string gameConfigError;
        readonly Button saveButton, undoButton;
        CheckBox startMenuBox, autoUpdateBox;
        /// <summary>
        /// True while Reload fills controls, so their change events neither recount the buttons nor
        /// write launcher settings.
        /// </summary>
        bool loading;
        StackPanel bindingList;
        /// <summary>
        /// Button waiting for a new key; non-null means a capture is running and the preview
        /// handlers take all input.
        /// </summary>
        Button capturing;
        string capturingAction;
        int capturingSlot;
        CheckBox borderlessBox;
        TextBlock fixText;
        ComboBox rendererBox;
        /// <summary>
        /// Set while ShowGraphicsFix moves the selection, so that selection change does not write
        /// the renderer back.
        /// </summary>
        bool showingRenderer;
        readonly List<Option> options = new List<Option>();
        /// <summary>
        /// Ini files loaded during the current Reload, keyed by relative name; a null value records
        /// that a file is missing or unreadable, so it is not tried again.
        /// </summary>
        readonly Dictionary<string, IniFile> files = new Dictionary<string, IniFile>();
        readonly List<BindingRow> bindingRows = new List<BindingRow>();
        /// <summary>
        /// Bindings as read from config.qvm, kept apart from bindings so that edits can be compared
        /// against them.
        /// </summary>
        Dictionary<string, List<string>> loadedBindings =
            new Dictionary<string, List<string>>();
        /// <summary>
        /// Working copy edited by SetKey; each action maps to its key names, first slot first.
        /// </summary>
        Dictionary<string, List<string>> bindings =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// The two slot buttons of one action's row; these rows are rebuilt on every ShowBindings.
        /// </summary>
        sealed class BindingRow
        {
            public string Action;
            public Button[] Slots;
        }

        /// <summary>
        /// One settings row: where its value lives, how it is shown, and the value loaded for it.
        /// </summary>
        sealed class Option
        {
            public string File;
            /// <summary>
            /// Ini section, or the config.qvm function name for GameFile rows.
            /// </summary>
            public string Section;
            /// <summary>
            /// Ini key, or the argument index as text for GameFile rows, or Resolution.
            /// </summary>
            public string Key;
            public string Label;
            public string Hint;
            public Kind Kind;
            public int Min;
            public int Max;
            /// <summary>
            /// When above zero, the file holds the shown value divided by Scale; Fraction uses 100.
            /// </summary>
            public double Scale;
            /// <summary>
            /// Numeric values of a Choice's items, in the same order as Names.
            /// </summary>
            public int[] Values;
            /// <summary>
            /// Word values: for a Switch, index 0 is off and 1 is on; for a Choice they line up
            /// with Names.
            /// </summary>
            public string[] Words;
            public string[] Names;
            /// <summary>
            /// A loaded Choice value that matches no listed item; Show appends it as the last item,
            /// so saving writes it back unchanged.
            /// </summary>
            public string Extra;
            public Control Control;
            public TextBlock ValueText;
            public FrameworkElement Row;
            /// <summary>
            /// Value as read by Reload; null means the setting was not found, which disables the
            /// row and makes Changed always false.
            /// </summary>
            public string Loaded;
            /// <summary>
            /// Value shown when the ini file exists but lacks the key; such options are saved with
            /// SetOrAdd, so the key gets created.
            /// </summary>
            public string Default;
            public string Unit = "";
        }

        /// <summary>
        /// SwitchOff is inverted: its box is on when the file holds 0, as used for the Disable
        /// keys.
        /// </summary>
        enum Kind { Switch, SwitchOff, Number, Choice, Text }

        /// <summary>
        /// Only the rows of the given page are built. No values are read until Reload runs, so
        /// every Option starts with Loaded null.
        /// </summary>
        public ConfigView(Launcher launcher, Func<bool> windowed, Page page)
        {
            this.launcher = launcher;
            this.windowed = windowed;
            this.page = page;
            Root = Xaml.Load<FrameworkElement>("ConfigView.xaml");
            saveButton = Xaml.Find<Button>(Root, "SaveButton");
            undoButton = Xaml.Find<Button>(Root, "UndoButton");
            saveButton.Click += delegate { Save(); };
            undoButton.Click += delegate { Reload(); };
            Xaml.Find<Button>(Root, "AllButton").Click += delegate { ShowAll(); };
            Xaml.Find<Button>(Root, "ChangeFolderButton").Click +=
                delegate { launcher.ChooseGameFolder(); };
            Xaml.Find<Button>(Root, "OpenFolderButton").Click +=
                delegate { if (launcher.EnsureGameFolder()) Process.Start(launcher.GameFolder); };
            Xaml.Find<Button>(Root, "EditorButton").Click += delegate { StartEditor(); };
            Xaml.Find<FrameworkElement>(Root, "GameCard").Visibility =
                page == Page.Game ? Visibility.Visible : Visibility.Collapsed;
            Xaml.Find<FrameworkElement>(Root, "GameLabel").Visibility =
                page == Page.Game ? Visibility.Visible : Visibility.Collapsed;
            StackPanel left = Xaml.Find<StackPanel>(Root, "LeftColumn");
            StackPanel right = Xaml.Find<StackPanel>(Root, "RightColumn");
            TextBlock saveText = Xaml.Find<TextBlock>(Root, "SaveText");

            if (page == Page.Game)
            {
                saveText.Text = "Applies when IGI 2 starts.";
                left.Children.Add(LauncherGroup());
                // Patch rows use their ini section and key; the Blood row reads argument 0 of the
                // GOIsBlood call in config.qvm as FALSE or TRUE.
                right.Children.Add(Group("Gameplay",
                    Switch(PatchFile, "CustomMoviesPatch", "ForceSkipIntro", "Skip intro",
                        "Jumps straight on to the main menu."),
                    SwitchOff(PatchFile, "CutscenesPatch", "DisableLetterboxing", "Cutscene black bars",
                        "The wide strips at the top and bottom of cutscenes."),
                    SwitchOff(PatchFile, "CutscenesPatch", "DisableSubtitles", "Cutscene subtitles",
                        "The text shown at the foot of cutscenes."),
                    SwitchOff(PatchFile, "ThermalGogglesPatch", "DisableWallhack", "Thermal sees through walls",
                        "Off gives the thermal goggles their stock view."),
                    Words(GameFile, "GOIsBlood", "0", "Blood", new[] { "FALSE", "TRUE" }, null,
                        "Off replaces blood with splinters in multiplayer.")));
                right.Children.Add(Group("Seltavo",
                    Switch(SeltavoFile, "CameraSmoothing", "BetaProneCamera", "Beta prone camera",
                        "Drops lower when going prone, as in the beta."),
                    Switch(SeltavoFile, "CameraSmoothing", "IGI1CrouchCamera", "IGI 1 crouch camera",
                        "IGI 1's way of going prone: slower, and the eye stays high."),
                    Switch(SeltavoFile, "Weather", "BetaRain", "Beta rain",
                        "Fewer and redder, as in the beta."),
                    Switch(SeltavoFile, "Water", "BetaWater", "Beta water",
                        "The blue puddles and muddier shallows from the beta."),
                    Switch(SeltavoFile, "Effects", "BetaImpactDebris", "Bigger impact debris",
                        "Bullet impacts send bigger fragments flying."),
                    Switch(SeltavoFile, "FleshDecals", "Enabled", "Bullet marks on bodies",
                        "Needs Sachal's DX11 renderer. Off reverts to plain model blood.")));
            }
            else if (page == Page.Graphics)
            {
                saveText.Text = "Applies when IGI 2 starts.";
                left.Children.Add(GraphicsFixGroup());
                // ResolutionRow and BorderlessRow use their own builders; the frame limit's 0 item
                // also sets UnlimitedFrames in the launcher settings when saved.
                left.Children.Add(Group("Screen",
                    ResolutionRow(),
                    BorderlessRow(),
                    Choice(PatchFile, "BorderlessPatch", "WindowScalingMode", "Borderless scaling",
                        new[] { 0, 1 }, new[] { "The game's render size", "Fill the display" },
                        "The game's render size keeps the picture as the game makes it; fill stretches it to the display."),
                    Number(PatchFile, "WidescreenPatch", "ViewportFOVPercent", "Field of view",
                        50, 200, "%", "Default 100."),
                    Choice(PatchFile, "NewFPSLimiterPatch", "MaxRenderFPS", "Frame limit",
                        new[] { -1, 30, 60, 75, 120, 144, 165, 240, 300, 400, 0 },
                        new[] { "Monitor refresh rate", "30", "60", "75", "120", "144", "165", "240", "300", "400", "Unlimited" },
                        "IGI 2 uses little of a fast PC; the game's own limit is 75 in full screen."),
                    Switch(SeltavoFile, "Presentation", "ShowCounters", "FPS and ping counter", "",
						"1"),
                    Choice(PatchFile, "RefreshRatePatch", "FullscreenVSyncMode", "V-sync",
                        new[] { 0, 1, 2 }, new[] { "Off", "On", "On, more precise" }, ""),
					Choice(SeltavoFile, "Renderer", "VSync", "V-sync (windowed)",
                        new[] { -1, 1, 0 }, new[] { "Follow game", "On — no tearing", "Off" },
                        "Windowed DX11: On removes the tear line but caps the frame rate to your refresh rate.",
						"1"),
                    Choice(PatchFile, "RefreshRatePatch", "FullScreenRefreshRate", "Refresh rate",
                        new[] { 0, 60, 75, 100, 120, 144, 165, 240 },
                        new[] { "Automatic", "60 Hz", "75 Hz", "100 Hz", "120 Hz", "144 Hz", "165 Hz", "240 Hz" },
                        "In full screen."),
                    Switch(SeltavoFile, "Display", "AutoResolution", "Desktop resolution on a new PC",
                        "For copied game folders.")));
                // Both PostFX rows carry a missing value, so they show and save even when an
                // existing file lacks the key.
                left.Children.Add(Group("PostFX",
                    Switch(SeltavoFile, "PostFX", "Enabled", "Night look",
                        "Colour grade and glow on the maps below.", "1"),
                    TextOption(SeltavoFile, "PostFX", "Levels", "Maps",
                        "Map numbers, comma separated. 60 is Emerald Swamp, 61 Zarya-9.", "60")));
                // The Words rows store argument 0 of each GfxOptions_ call as the listed word;
                // changing any of them makes Save set the detail level to custom.
                right.Children.Add(Group("Quality",
                    Choice(SeltavoFile, "Renderer", "DrawDistance", "Draw distance",
                        new[] { 100, 150, 200, 300, 400 },
                        new[] { "As the game sets it", "1.5x", "2x", "3x", "4x" },
                        "How far bushes, trees and objects stay visible. Far ones use their simplest model, so it costs little.", "100"),
                    Choice(SeltavoFile, "Renderer", "DetailDistance", "Detail distance",
                        new[] { 100, 150, 200, 300 },
                        new[] { "As the game sets it", "1.5x", "2x", "3x" },
                        "How far detailed models and terrain reach (terrain: Sachal's DX11). Costs more frame rate.", "100"),
                    Words(GameFile, "GfxOptions_SetTextureDetailFromScript", "0", "Textures",
                        new[] { "GFXOPTIONS_TEXTUREDETAIL_ULTRALOW", "GFXOPTIONS_TEXTUREDETAIL_LOW",
                            "GFXOPTIONS_TEXTUREDETAIL_HIGH" },
                        new[] { "Lowest", "Low", "High" }, ""),
                    Words(GameFile, "GfxOptions_ConfigSetAntialiasingMode", "0", "Anti-aliasing",
                        new[] { "GFXOPTIONS_ANTIALIASING_DISABLED", "GFXOPTIONS_ANTIALIASING_X2",
                            "GFXOPTIONS_ANTIALIASING_X4", "GFXOPTIONS_ANTIALIASING_X6" },
                        new[] { "Off", "2x", "4x", "6x" }, ""),
                    Words(GameFile, "GfxOptions_ConfigSetTextureFilteringMode", "0", "Texture filtering",
                        new[] { "DIRECT3DRENDER_FILTERINGTYPE_BILINEAR", "DIRECT3DRENDER_FILTERINGTYPE_TRILINEAR",
                            "DIRECT3DRENDER_FILTERINGTYPE_ANISOTROPIC" },
                        new[] { "Bilinear", "Trilinear", "Anisotropic" }, ""),
                    Words(GameFile, "GfxOptions_SetWaterQualityLevel", "0", "Water",
                        new[] { "WATERRENDER_QUALITY_NORMAL", "WATERRENDER_QUALITY_HIGH",
                            "WATERRENDER_QUALITY_HIGHEST" },
                        new[] { "Normal", "High", "Highest" }, ""),
                    Fraction(GameFile, "GfxOptions_SetTerrainDetailLevel", "0", "Terrain detail", ""),
                    Words(GameFile, "GfxOptions_SetStencilShadows", "0", "Shadows",
                        new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetHighQualityForests", "0", "Detailed forests",
                        new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetWindOnForests", "0", "Wind in the trees",
                        new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetLensFlares", "0", "Lens flares",
                        new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetBulletHitEffects", "0", "Bullet hit effects",
                        new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetTextureCompression", "0", "Texture compression",
                        new[] { "FALSE", "TRUE" }, null, "Costs video memory if switched off.")));
            }
            else
            {
                saveText.Text = "Click a key, press the new one. Right-click clears.";
                left.Children.Add(BindingsGroup());
                // Mouse sensitivity is a Fraction, so 0.5 in config.qvm shows as 50%.
                right.Children.Add(Group("Mouse",
                    Fraction(GameFile, "GOInMouSens", "0", "Mouse sensitivity", "Set in IGI 2. Ctrl-] as well in game."),
                    Switch(GameFile, "GOInMouInv", "0", "Invert mouse", "Ins as well in game."),
                    Number(PatchFile, "NewFPSLimiterPatch", "MouseSensitivityMultX",
                        "Horizontal boost", 10, 500, "%", "Borderless windowed only."),
                    Number(PatchFile, "NewFPSLimiterPatch", "MouseSensitivityMultY",
                        "Vertical boost", 10, 500, "%", ""),
                    Switch(PatchFile, "MouseCursorPatch", "ClipCursor", "Lock mouse to window",
                        "Keeps the cursor inside IGI 2's window while the game has focus.")));
                // Each item stores the number paired with its name, and the missing value is the
                // first item's number.
                right.Children.Add(Group("Screenshots",
                    Choice(SeltavoFile, "Screenshots", "Key", "Screenshot key",
                        new[] { 123, 122, 121, 120, 119, 0 },
                        new[] { "F12", "F11", "F10", "F9", "F8", "Off" },
                        "PNG in the game's screenshots folder. Sachal's DX11 only.", "123")));
                // Preview events reach Root before any child, so a running capture sees every key,
                // mouse button and wheel turn first, including presses on the binding buttons.
                Root.PreviewKeyDown += CaptureKey;
                Root.PreviewMouseDown += CaptureMouse;
                Root.PreviewMouseWheel += CaptureWheel;
            }
            Xaml.Find<Button>(Root, "AllButton").Visibility = page == Page.Controls
                ? Visibility.Collapsed : Visibility.Visible;
            // Runs before any Reload. Dirty is then false, so Save and Undo start disabled.
            UpdateButtons();
        }

        /// <summary>
        /// The two launcher switches write launcher settings as soon as they are clicked instead of
        /// going through Save; ShowLauncherOptions sets their state during Reload.
        /// </summary>
        FrameworkElement LauncherGroup()
        {
            startMenuBox = new CheckBox { Style = Xaml.Style("Switch") };
            startMenuBox.Click += delegate
            {
                if (loading) return;
                bool on = startMenuBox.IsChecked == true;
                // The setting is saved before the Windows changes are tried, so it keeps the
                // user's choice even when those changes fail.
                launcher.Settings.StartMenuEntry = on;
                launcher.Settings.Save();
                try
                {
                    if (on)
                    {
                        // The same launcher executable path is used for the Start menu entry and
                        // for the link registration.
                        string exe = Updater.LauncherExe;
                        StartMenu.Ensure(StartMenu.Folder, exe);
                        Links.Register(exe);
                        launcher.Status("Added to the Start menu and registered igi2:// links.");
                    }
                    else
                    {
                        StartMenu.Remove(StartMenu.Folder);
                        Links.Unregister();
                        launcher.Status("Removed from the Start menu and unregistered igi2:// links.");
                    }
                }
                catch (Exception ex)
                {
                    // Only file, permission, security and COM failures become a status message;
                    // any other exception propagates.
                    if (!(ex is IOException || ex is UnauthorizedAccessException ||
                        ex is SecurityException || ex is System.Runtime.InteropServices.COMException))
                        throw;
                    launcher.Status("Could not update Windows integration: " + ex.Message);
                }
            };
            autoUpdateBox = new CheckBox { Style = Xaml.Style("Switch") };
            autoUpdateBox.Click += delegate
            {
                if (loading) return;
                launcher.Settings.AutoUpdate = autoUpdateBox.IsChecked == true;
                launcher.Settings.Save();
                launcher.Status(launcher.Settings.AutoUpdate
                    ? "Update check on start enabled." : "Update check on start disabled.");
            };
            StackPanel startMenuText, updateText;
            return Group("Launcher",
                LabelledRow("Start menu & igi2:// links",
                    "Adds a Start menu entry and registers igi2:// server invite links for this user.",
                    startMenuBox, out startMenuText),
                LabelledRow("Check for updates on start",
                    "Checks for signed Seltavo and launcher updates when opened; installs only when you click Update.",
                    autoUpdateBox, out updateText));
        }

        /// <summary>
        /// The null checks cover pages that did not build the launcher group.
        /// </summary>
        void ShowLauncherOptions()
        {
            if (startMenuBox != null)
                startMenuBox.IsChecked = launcher.Settings.StartMenuEntry;
            if (autoUpdateBox != null)
                autoUpdateBox.IsChecked = launcher.Settings.AutoUpdate;
        }

        /// <summary>
        /// Puts an upper-case title above a card; a one-pixel line separates each pair of rows,
        /// with none before the first.
        /// </summary>
        static StackPanel Group(string title, params FrameworkElement[] rows)
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title.ToUpperInvariant(),
                Style = Xaml.Style("Label"), Margin = new Thickness(2, 0, 0, 8) });
            StackPanel inner = new StackPanel { Margin = new Thickness(20, 2, 20, 2) };
            for (int i = 0; i < rows.Length; i++)
            {
                if (i > 0) inner.Children.Add(new Border { Height = 1, Background = Xaml.Brush("Line") });
                inner.Children.Add(rows[i]);
            }
            panel.Children.Add(new Border { Style = Xaml.Style("Card"),
                Margin = new Thickness(0, 0, 0, 26), Child = inner });
            return panel;
        }

        /// <summary>
        /// Two columns: the label and optional hint fill the star column, and the control sits in
        /// the auto-sized second one. The text panel is handed back so callers can add lines to it,
        /// as GraphicsFixGroup does.
        /// </summary>
        static Grid LabelledRow(string label, string hint, FrameworkElement control,
            out StackPanel text)
        {
            Grid row = new Grid { Margin = new Thickness(0, 13, 0, 13),
                ColumnDefinitions = { new ColumnDefinition() } };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            text = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0) };
            text.Children.Add(new TextBlock { Text = label, Foreground = Xaml.Brush("Text1"),
                FontSize = 13.5 });
            // An empty hint adds no second line.
            if (hint.Length > 0)
                text.Children.Add(new TextBlock { Text = hint, Style = Xaml.Style("Small"),
                    Margin = new Thickness(0, 3, 0, 0) });
            row.Children.Add(text);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            return row;
        }

        /// <summary>
        /// Adds the option to options, which Reload, Dirty and Save all walk in the order the rows
        /// were built.
        /// </summary>
        FrameworkElement Row(Option option, Control input)
        {
            option.Control = input;
            // GameFile rows have the argument "0" as Key, so for them the function name in Section
            // becomes the tag.
            input.Tag = option.Key == "0" ? option.Section : option.Key;
            options.Add(option);
            FrameworkElement right = input;
            // Number rows get a fixed-width readout beside a 160-wide slider; Show and the slider
            // handler keep the readout filled.
            if (option.Kind == Kind.Number)
            {
                option.ValueText = new TextBlock { Foreground = Xaml.Brush("Text1"), Width = 50,
                    TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                StackPanel pair = new StackPanel { Orientation = Orientation.Horizontal };
                input.Width = 160;
                pair.Children.Add(input);
                pair.Children.Add(option.ValueText);
                right = pair;
            }
            StackPanel text;
            option.Row = LabelledRow(option.Label, option.Hint, right, out text);
            return option.Row;
        }

        /// <summary>
        /// Plain 0/1 switch with no Default: when the key is absent from the file, the row stays
        /// disabled.
        /// </summary>
        FrameworkElement Switch(string file, string section, string key, string label, string hint)
        {
            CheckBox box = new CheckBox { Style = Xaml.Style("Switch") };
            box.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Switch }, box);
        }

        // A switch the file may lack: `missing` is the value shown then.
        FrameworkElement Switch(string file, string section, string key, string label,
            string hint, string missing)
        {
            CheckBox box = new CheckBox { Style = Xaml.Style("Switch") };
            box.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Switch, Default = missing }, box);
        }

        /// <summary>
        /// The box is checked when the file holds 0, and Current writes 1 when it is unchecked.
        /// </summary>
        FrameworkElement SwitchOff(string file, string section, string key, string label, string hint)
        {
            CheckBox box = new CheckBox { Style = Xaml.Style("Switch") };
            box.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.SwitchOff }, box);
        }

        /// <summary>
        /// Current trims the text when reading it back; every TextChanged recounts the buttons.
        /// </summary>
        FrameworkElement TextOption(string file, string section, string key, string label,
            string hint, string missing)
        {
            TextBox box = new TextBox { Width = 160 };
            box.TextChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Text, Default = missing }, box);
        }

        /// <summary>
        /// The slider snaps to steps of 5. Show widens its range for a loaded value outside
        /// min..max instead of clamping it.
        /// </summary>
        FrameworkElement Number(string file, string section, string key, string label,
            int min, int max, string unit, string hint)
        {
            Slider slider = new Slider { Minimum = min, Maximum = max, IsSnapToTickEnabled = true,
                TickFrequency = 5, SmallChange = 5, LargeChange = 10 };
            Option option = new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Number, Min = min, Max = max, Unit = unit };
            slider.ValueChanged += delegate
            {
                // ValueText is set only in Row, after the slider is built, so value changes before
                // that find it null.
                if (option.ValueText != null) option.ValueText.Text =
                    ((int)slider.Value).ToString(CultureInfo.InvariantCulture) + option.Unit;
                Changed();
            };
            return Row(option, slider);
        }

        // A setting the game keeps between 0 and 1, shown between 0 and 100.
        FrameworkElement Fraction(string file, string function, string argument, string label,
            string hint)
        {
            Slider slider = new Slider { Minimum = 0, Maximum = 100, IsSnapToTickEnabled = true,
                TickFrequency = 5, SmallChange = 5, LargeChange = 10 };
            // Scale 100 makes Show multiply by 100 and round, and Current divide by 100: 0.35 in
            // the file shows as 35%, and 40 on the slider saves as 0.4.
            Option option = new Option { File = file, Section = function, Key = argument,
                Label = label, Hint = hint, Kind = Kind.Number, Min = 0, Max = 100,
                Unit = "%", Scale = 100 };
            slider.ValueChanged += delegate
            {
                if (option.ValueText != null) option.ValueText.Text =
                    ((int)slider.Value).ToString(CultureInfo.InvariantCulture) + option.Unit;
                Changed();
            };
            return Row(option, slider);
        }

        /// <summary>
        /// Integer-valued choice: the file value is matched against values by position, and names
        /// gives the item texts.
        /// </summary>
        FrameworkElement Choice(string file, string section, string key, string label,
            int[] values, string[] names, string hint)
        {
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Choice, Values = values, Names = names }, box);
        }

        // A choice the file may lack: `missing` is the value shown then.
        FrameworkElement Choice(string file, string section, string key, string label,
            int[] values, string[] names, string hint, string missing)
        {
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label,
                Hint = hint, Kind = Kind.Choice, Values = values, Names = names,
                Default = missing }, box);
        }

        // A setting whose values are words, not numbers. With no meanings
        // it is a switch over its two words; with them it is a choice.
        FrameworkElement Words(string file, string function, string argument, string label,
            string[] words, string[] names, string hint)
        {
            // Without names it is a switch over two words: Words[1] means on and Words[0] off.
            if (names == null)
            {
                CheckBox box = new CheckBox { Style = Xaml.Style("Switch") };
                box.Click += delegate { Changed(); };
                return Row(new Option { File = file, Section = function, Key = argument,
                    Label = label, Hint = hint, Kind = Kind.Switch, Words = words }, box);
            }
            ComboBox pick = new ComboBox { Width = 200 };
            pick.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = function, Key = argument,
                Label = label, Hint = hint, Kind = Kind.Choice, Words = words,
                Names = names }, pick);
        }

        /// <summary>
        /// Each screen mode string is the stored word and, with spaces around the x, its label:
        /// 1920x1080 shows as 1920 x 1080.
        /// </summary>
        FrameworkElement ResolutionRow()
        {
            List<string> modes = KeyNames.ScreenModes();
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = GameFile, Section = "GOGfxDisp", Key = Resolution,
                Label = "Resolution", Hint = "In full screen.", Kind = Kind.Choice,
                Words = modes.ToArray(), Names = modes.ConvertAll(m => m.Replace("x", " x ")).ToArray()
            }, box);
        }

        /// <summary>
        /// This row is not an Option, so Dirty and Save never see it; a click applies at once
        /// through SetBorderless.
        /// </summary>
        FrameworkElement BorderlessRow()
        {
            borderlessBox = new CheckBox { Style = Xaml.Style("Switch"), Tag = "BorderlessWindowed" };
            borderlessBox.Click += delegate { SetBorderless(); };
            StackPanel text;
            return LabelledRow("Borderless windowed",
                "No title bar or border, over the taskbar. IGI 2 starts windowed while this is on; Alt+Enter also switches.",
                borderlessBox, out text);
        }

        /// <summary>
        /// Shows the launcher setting. The box is enabled only when there is a game folder and
        /// Borderless.Supported accepts it.
        /// </summary>
        void ShowBorderless()
        {
            if (borderlessBox == null) return;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            borderlessBox.IsChecked = launcher.Settings.BorderlessWindowed;
            borderlessBox.IsEnabled = game != null && Borderless.Supported(game);
            borderlessBox.ToolTip = borderlessBox.IsEnabled ? null
                : "IGI2Patch in this game folder has no borderless mode.";
        }

        /// <summary>
        /// Applies at once: saves the launcher setting, then switches the module in the game
        /// folder.
        /// </summary>
        void SetBorderless()
        {
            bool on = borderlessBox.IsChecked == true;
            launcher.Settings.BorderlessWindowed = on;
            launcher.Settings.Save();
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // When the module switch was written and PatchFile is already loaded, the cached
            // copy's Modules entry takes the same value, so it matches what is on disk.
            if (game != null && Borderless.SetModule(game, on) &&
                files.TryGetValue(PatchFile, out IniFile patch) && patch != null)
                patch.SetOrAdd("Modules", "BorderlessPatch", on ? "1" : "0");
            launcher.Status(on ? "Borderless windowed: IGI 2 starts windowed without a frame."
                : "Borderless windowed off: IGI 2 starts full screen unless Windowed is on.");
        }

        /// <summary>
        /// The renderer combo box plus three choices from the plugin ini. fixText is added under
        /// the combo box's label to describe the active fix.
        /// </summary>
        StackPanel GraphicsFixGroup()
        {
            rendererBox = new ComboBox { Width = 200, Tag = "Renderer" };
            foreach (Renderer.Kind kind in RendererKinds)
                rendererBox.Items.Add(Renderer.Name(kind));
            rendererBox.SelectionChanged += delegate { if (!showingRenderer) SetGraphicsFix(); };
            StackPanel text;
            Grid row = LabelledRow("Renderer", "", rendererBox, out text);
            fixText = new TextBlock { Style = Xaml.Style("Small"), Foreground = Xaml.Brush("Text2"),
                Margin = new Thickness(0, 5, 0, 0), Tag = "GraphicsFixText" };
            text.Children.Add(fixText);
            return Group("Renderer",
                row,
                Choice(SeltavoFile, "Renderer", "Antialiasing", "Anti-aliasing",
                    new[] { 0, 2, 4, 8 }, new[] { "As the game sets it", "2x", "4x", "8x" },
                    "Sachal's DX11 only.", "0"),
                Choice(SeltavoFile, "Renderer", "Anisotropy", "Texture filtering",
                    new[] { 0, 4, 8, 16 }, new[] { "As the game sets it", "4x", "8x", "16x" },
                    "Sachal's DX11 only.", "0"),
                Switch(SeltavoFile, "Renderer", "AlphaToCoverage", "Smooth foliage",
                    "Sachal's DX11 with anti-aliasing. Faster; off gives the old see-through trees.",
                    "1"));
        }

        /// <summary>
        /// Maps the saved Renderer and GraphicsFix settings to a kind and selects it; a kind not in
        /// RendererKinds gives index -1, which leaves nothing selected.
        /// </summary>
        void ShowGraphicsFix()
        {
            if (rendererBox == null) return;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            Renderer.Kind kind = Renderer.Of(launcher.Settings.Renderer, launcher.Settings.GraphicsFix);
            showingRenderer = true;
            rendererBox.SelectedIndex = Array.IndexOf(RendererKinds, kind);
            showingRenderer = false;
            // Without a game folder there is nothing to describe.
            if (game == null) { fixText.Text = ""; return; }
            // The first kind in RendererKinds notes its fallback, or that the folder's DLL cannot
            // run it. The Voodoo kind, or any kind while GraphicsFix reports a fix of type Other,
            // shows GraphicsFix.Describe; the rest get the plain Direct3D 8 text.
            if (kind == Renderer.Kind.Sachal)
                fixText.Text = Renderer.Supported(game) ? "Falls back to Direct3D 8 without DirectX 11."
                    : "Seltavo DLL too old: Direct3D 8 is used.";
            else if (kind == Renderer.Kind.Voodoo || GraphicsFix.Current(game) == GraphicsFix.Kind.Other)
                fixText.Text = GraphicsFix.Describe(game);
            else fixText.Text = "Windows' own Direct3D 8.";
        }

        /// <summary>
        /// Runs on each user change of the renderer box; an empty selection falls back to
        /// Direct3D8.
        /// </summary>
        void SetGraphicsFix()
        {
            Renderer.Kind kind = rendererBox.SelectedIndex >= 0
                ? RendererKinds[rendererBox.SelectedIndex] : Renderer.Kind.Direct3D8;
            bool voodoo = kind == Renderer.Kind.Voodoo;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // Nothing is written while the game runs, and ShowGraphicsFix puts the box back on the
            // saved kind.
            if (game != null && Game.IsRunning())
            {
                launcher.Error("IGI 2 is running", "Close IGI 2 first.");
                ShowGraphicsFix();
                return;
            }
            // Launcher settings are saved before the folder is touched, so they hold the choice
            // even when the folder writes fail.
            launcher.Settings.Renderer = Renderer.Setting(kind);
            launcher.Settings.GraphicsFix = voodoo;
            launcher.Settings.Save();
            // Failures writing the mode file are ignored, since the launcher setting is already
            // saved.
            try { if (game != null) Renderer.WriteMode(game, kind); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            try
            {
                // Leaving the Voodoo kind removes only a fix that GraphicsFix reports as Ours; any
                // other fix stays in place.
                if (game != null && !voodoo && GraphicsFix.Current(game) == GraphicsFix.Kind.Ours)
                    GraphicsFix.Remove(game);
                // Choosing Voodoo applies the fix here only when it is already cached; otherwise
                // the branch below starts a download.
                if (game != null && voodoo && GraphicsFix.Cached)
                {
                    string warning;
                    GraphicsFix.Apply(game, out warning);
                }
            }
            catch (IOException ex) { launcher.Error("Could not change the graphics fix", ex.Message); }
            catch (UnauthorizedAccessException ex) { launcher.Error("Could not change the graphics fix", ex.Message); }
            // The callback refreshes the description once the download ends, whether or not it
            // succeeded.
            if (voodoo && !GraphicsFix.Cached)
            {
                fixText.Text = "Downloading " + GraphicsFix.Use.Name + "...";
                launcher.DownloadGraphicsFix(delegate(string error)
                {
                    if (error != null) launcher.Status("Graphics fix download failed: " + error);
                    ShowGraphicsFix();
                });
            }
            else
            {
                launcher.Status("Renderer: " + Renderer.Name(kind) + ".");
                ShowGraphicsFix();
            }
        }

        /// <summary>
        /// Same label and card look as Group, but the rows are added later by ShowBindings.
        /// </summary>
        StackPanel BindingsGroup()
        {
            bindingList = new StackPanel { Margin = new Thickness(20, 2, 20, 2) };
            return new StackPanel { Children =
            {
                new TextBlock { Text = "KEYS", Style = Xaml.Style("Label"), Margin = new Thickness(2, 0, 0, 8) },
                new Border { Style = Xaml.Style("Card"), Margin = new Thickness(0, 0, 0, 26), Child = bindingList }
            } };
        }

        /// <summary>
        /// Rebuilds every row from bindings on each call, so after any edit or the end of a
        /// capture, all button labels and handlers are fresh. With no bindings it shows the load
        /// error, if there is one, or else a hint.
        /// </summary>
        void ShowBindings()
        {
            if (bindingList == null) return;
            bindingList.Children.Clear();
            bindingRows.Clear();
            if (bindings.Count == 0)
            {
                bindingList.Children.Add(new TextBlock { Text = gameConfigError ??
                    "No key bindings yet. Start IGI 2 once.", Style = Xaml.Style("Small"),
                    FontSize = 13, Margin = new Thickness(0, 14, 0, 14) });
                return;
            }
            bool first = true;
            foreach (KeyValuePair<string, List<string>> pair in bindings)
            {
                if (!first)
                    bindingList.Children.Add(new Border { Height = 1, Background = Xaml.Brush("Line") });
                first = false;
                // Each action gets exactly two slot buttons; only its first two keys are shown.
                BindingRow row = new BindingRow { Action = pair.Key, Slots = new Button[2] };
                Grid grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                grid.Children.Add(new TextBlock { Text = KeyNames.Action(pair.Key),
                    Foreground = Xaml.Brush("Text1"), FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
                for (int slot = 0; slot < 2; slot++)
                {
                    // A slot past the end of the key list shows a dash.
                    string key = slot < pair.Value.Count ? pair.Value[slot] : null;
                    Button button = new Button { Content = key == null ? "-" : KeyNames.Display(key),
                        Height = 30, Padding = new Thickness(8, 0, 8, 0),
                        Foreground = Xaml.Brush(key == null ? "Text4" : "Text1"),
                        Tag = pair.Key + "|" + slot.ToString(CultureInfo.InvariantCulture) };
                    // Copies made for the closures, because slot keeps changing through the loop.
                    string action = pair.Key;
                    int index = slot;
                    button.Click += delegate { StartCapture(button, action, index); };
                    // On the press, as the capture binds on the press: the release that follows
                    // a right-button binding then finds no handler on the rebuilt button.
                    button.MouseRightButtonDown += delegate(object sender, MouseButtonEventArgs e)
                    {
                        // Clears only when no capture is running; during one, the preview handler
                        // has already taken the press.
                        if (capturing == null) { SetKey(action, index, null); e.Handled = true; }
                    };
                    // Columns 1 and 3 hold the slots; column 2 is an 8-pixel gap.
                    Grid.SetColumn(button, slot == 0 ? 1 : 3);
                    grid.Children.Add(button);
                    row.Slots[slot] = button;
                }
                bindingRows.Add(row);
                bindingList.Children.Add(grid);
            }
        }

        /// <summary>
        /// StopCapture first puts back any earlier capture's button by rebuilding the list; then
        /// this button waits for the next key, mouse button or wheel turn.
        /// </summary>
        void StartCapture(Button button, string action, int slot)
        {
            StopCapture();
            capturing = button;
            capturingAction = action;
            capturingSlot = slot;
            button.Content = "Press a key...";
            button.Foreground = Xaml.Brush("Text1");
            launcher.Status("Press the new key for " + KeyNames.Action(action) + ". Esc cancels.");
        }

        /// <summary>
        /// Rebuilding the list restores the button's label from bindings.
        /// </summary>
        void StopCapture()
        {
            if (capturing == null) return;
            capturing = null;
            ShowBindings();
        }

        /// <summary>
        /// While a capture runs, every key is marked handled, so none reaches the focused control.
        /// </summary>
        void CaptureKey(object sender, KeyEventArgs e)
        {
            if (capturing == null) return;
            e.Handled = true;
            // WPF reports Alt combinations and F10 as Key.System, with the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Esc cancels the capture and so can never be bound.
            if (key == Key.Escape)
            {
                StopCapture();
                launcher.Status("");
                return;
            }
            // IsExtendedKey is internal, so it is read by reflection.
            bool extended = key == Key.Return && (typeof(KeyEventArgs).GetProperty("IsExtendedKey",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(e, null) as bool? == true);
            // Only Return is checked for the extended flag, which tells the keypad Enter from the
            // main one, so FromKey can name them apart. When FromKey gives null, the capture keeps
            // waiting.
            string name = KeyNames.FromKey(key, extended);
            if (name == null)
            {
                launcher.Status("IGI 2 cannot use " + key.ToString() + ". Press another key, or Esc.");
                return;
            }
            Take(name);
        }

        /// <summary>
        /// Any mouse button pressed anywhere in the view is taken, because this preview handler
        /// runs before the buttons' own.
        /// </summary>
        void CaptureMouse(object sender, MouseButtonEventArgs e)
        {
            if (capturing == null) return;
            e.Handled = true;
            Take(KeyNames.FromMouse(e.ChangedButton));
        }

        void CaptureWheel(object sender, MouseWheelEventArgs e)
        {
            if (capturing == null) return;
            e.Handled = true;
            // Only the sign of Delta matters: positive is wheel up, anything else wheel down.
            Take(e.Delta > 0 ? "MOUSE_WHEEL_UP" : "MOUSE_WHEEL_DOWN");
        }

        /// <summary>
        /// Clears capturing before SetKey, so the list that SetKey rebuilds shows no pending
        /// capture and the preview handlers stop taking input.
        /// </summary>
        void Take(string key)
        {
            string action = capturingAction;
            int slot = capturingSlot;
            capturing = null;
            SetKey(action, slot, key);
        }

        /// <summary>
        /// A null key clears the slot, and an action not in bindings is ignored.
        /// </summary>
        void SetKey(string action, int slot, string key)
        {
            List<string> keys;
            if (!bindings.TryGetValue(action, out keys)) return;
            // The game binds one key to one action. Taking a key that
            // another action uses takes it over, and says which action
            // lost it. Right-click frees a slot.
            string stolenFrom = null;
            if (key != null)
                foreach (KeyValuePair<string, List<string>> pair in bindings)
                    if (pair.Key != action && pair.Value.Remove(key)) stolenFrom = pair.Key;
            // The list is copied, padded to two slots, and the slot written; then nulls and
            // repeats drop out. Example: [W, S] with slot 0 set to S gives [S, S], then [S];
            // clearing slot 0 of [W, S] gives [null, S], then [S], so the second key moves into
            // the first slot.
            keys = new List<string>(keys);
            while (keys.Count < 2) keys.Add(null);
            keys[slot] = key;
            keys = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(keys, k => k != null)));
            bindings[action] = keys;
            ShowBindings();
            // Dirty compares against loadedBindings, so an edit that restores the loaded keys
            // turns the buttons off again.
            Changed();
            if (key != null)
                launcher.Status(KeyNames.Display(key) + " is now " + KeyNames.Action(action) +
                    (stolenFrom != null ? " (it was " + KeyNames.Action(stolenFrom) + ")" : "") +
                    ". Save to keep it.");
        }

        /// <summary>
        /// Compares each action's keys in order, so the same keys in another order count as a
        /// change.
        /// </summary>
        bool BindingsChanged()
        {
            foreach (KeyValuePair<string, List<string>> pair in bindings)
            {
                List<string> before;
                if (!loadedBindings.TryGetValue(pair.Key, out before) ||
                    !System.Linq.Enumerable.SequenceEqual(before, pair.Value))
                    return true;
            }
            return false;
        }

        public void GameFolderChanged()
        {
            files.Clear();
            Reload();
        }

        public void Activate()
        {
            // Keep unsaved changes, even after leaving for another tab.
            if (!Dirty()) Reload();
        }

        /// <summary>
        /// Reads everything again from disk and drops unsaved edits: ini files and config.qvm are
        /// reloaded, each Option gets its value, and then the bindings, renderer, borderless and
        /// launcher rows are refreshed.
        /// </summary>
        void Reload()
        {
            // Set first, so events raised by Show do not run UpdateButtons on a half-filled page;
            // it is cleared before the final UpdateButtons.
            loading = true;
            // Any running capture ends; ShowBindings below rebuilds its button.
            capturing = null;
            files.Clear();
            string game = launcher.HasGame ? launcher.GameFolder : null;
            Xaml.Find<TextBlock>(Root, "FolderText").Text = game ?? "No game folder yet. Pick igi2.exe with Change folder.";
            Xaml.Find<TextBlock>(Root, "VersionsText").Text = game == null ? "" : Versions(game);
            Xaml.Find<Button>(Root, "EditorButton").IsEnabled = game != null && Game.EditorProgram(game) != null;
            gameConfig = null;
            gameConfigError = null;
            // A missing file leaves gameConfig null with no error; load failures other than these
            // two exception types propagate.
            if (game != null && System.IO.File.Exists(GameConfig.PathOf(game)))
                try { gameConfig = GameConfig.Load(GameConfig.PathOf(game)); }
                catch (InvalidDataException ex) { gameConfigError = "config.qvm could not be read: " + ex.Message; }
                catch (IOException ex) { gameConfigError = "config.qvm could not be read: " + ex.Message; }
            foreach (Option option in options)
            {
                string value;
                string note = null;
                string source;
                // GameFile rows read from the parsed config.qvm; all other rows read from their
                // ini file.
                if (option.File == GameFile)
                {
                    value = ReadGame(option);
                    source = "config.qvm, " + option.Section;
                }
                else
                {
                    IniFile file = File(game, option.File);
                    IniEntry entry = null;
                    // The loop keeps the last matching entry, with section and key compared
                    // without case.
                    if (file != null)
                        foreach (IniEntry e in file.Entries())
                            if (e.Section.Equals(option.Section, StringComparison.OrdinalIgnoreCase) &&
                                e.Key.Equals(option.Key, StringComparison.OrdinalIgnoreCase))
                                entry = e;
                    value = entry == null ? null : entry.Value;
                    note = entry == null ? null : entry.Description;
                    source = option.File + ", [" + option.Section + "] " + option.Key;
                    // The default is used only when the file exists; a missing file leaves the
                    // value null and the row disabled.
                    if (value == null && file != null && option.Default != null)
                    {
                        value = option.Default;
                        note = "Game default.";
                    }
                }
                option.Loaded = value;
                // A null value disables and dims the row, and its tooltip names where the setting
                // was looked for; otherwise the tooltip shows the entry's note, if any, above the
                // source.
                option.Row.IsEnabled = value != null;
                option.Row.Opacity = value != null ? 1 : 0.45;
                option.Row.ToolTip = value == null ? "Not in this game's settings ("
                    + source + ")."
                    : (!string.IsNullOrEmpty(note) ? note + "\n\n" : "") + source;
                // A missing value reaches Show as empty text, which it reads as 0 or no text;
                // Changed still skips the row because Loaded is null.
                Show(option, value ?? "");
            }
            // New dictionaries with copied lists, so edits made in bindings never reach
            // loadedBindings.
            loadedBindings = new Dictionary<string, List<string>>();
            bindings = new Dictionary<string, List<string>>();
            if (gameConfig != null)
                foreach (KeyValuePair<string, List<string>> pair in gameConfig.Bindings())
                {
                    loadedBindings[pair.Key] = new List<string>(pair.Value);
                    bindings[pair.Key] = new List<string>(pair.Value);
                }
            ShowBindings();
            ShowGraphicsFix();
            ShowBorderless();
            ShowLauncherOptions();
            loading = false;
            UpdateButtons();
        }

        /// <summary>
        /// For Resolution, arguments 0 and 1 become width and height, so 1024 and 768 give
        /// 1024x768, and the result is null if either is absent. Other keys are an argument index
        /// parsed from Key.
        /// </summary>
        string ReadGame(Option option)
        {
            if (gameConfig == null) return null;
            if (option.Key == Resolution)
            {
                string width = gameConfig.Option(option.Section, 0);
                string height = gameConfig.Option(option.Section, 1);
                return width != null && height != null ? width + "x" + height : null;
            }
            int index = int.Parse(option.Key, CultureInfo.InvariantCulture);
            return gameConfig.Option(option.Section, index);
        }

        /// <summary>
        /// Loads each ini file once per Reload and caches the result, caching null too when the
        /// file is absent or reading throws an IOException.
        /// </summary>
        IniFile File(string game, string name)
        {
            if (game == null) return null;
            IniFile file;
            if (files.TryGetValue(name, out file)) return file;
            string path = Path.Combine(game, name);
            try { file = System.IO.File.Exists(path) ? IniFile.Load(path) : null; }
            catch (IOException) { file = null; }
            files[name] = file;
            return file;
        }

        /// <summary>
        /// Builds one line with the game exe version, the file version of IGI2Patch.dll and the
        /// plugin's version, each with placeholder text when it is missing or empty.
        /// </summary>
        static string Versions(string game)
        {
            string igi = Game.ExeVersion(game);
            string patch = Path.Combine(game, "IGI2Patch.dll");
            string seltavoPath = Path.Combine(game, "plugins\\igi2_unified.dll");
            string seltavo = System.IO.File.Exists(seltavoPath) ? Mods.SeltavoVersion(seltavoPath) : null;
            return "IGI 2 " + (igi.Length > 0 ? igi : "(no version)") +
                   "   IGI2Patch " + (System.IO.File.Exists(patch) ? FileVersionInfo.GetVersionInfo(patch).FileVersion : "not installed") +
                   "   Seltavo patch " + (seltavo == null ? "not installed" : seltavo.Length > 0 ? seltavo : "installed");
        }

        /// <summary>
        /// Parses with the invariant culture and float style, so "0.5" reads the same on any
        /// locale; null, empty or unparsable text gives the fallback.
        /// </summary>
        static double ToNumber(string text, double fallback)
        {
            double value;
            return double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Puts a file value into the option's control. Extra is reset first, so only a value
        /// loaded now can add the extra item.
        /// </summary>
        static void Show(Option option, string value)
        {
            double number = ToNumber(value, 0);
            option.Extra = null;
            switch (option.Kind)
            {
                // Word switches match Words[1] without case; numeric switches are on for any
                // non-zero number, so 2 also shows as on.
                case Kind.Switch:
                    ((CheckBox)option.Control).IsChecked = option.Words != null
                        ? value.Equals(option.Words[1], StringComparison.OrdinalIgnoreCase)
                        : number != 0;
                    break;
                case Kind.SwitchOff:
                    ((CheckBox)option.Control).IsChecked = number == 0;
                    break;
                // The slider range widens to hold the shown value: a loaded 250 on a 50 to 200
                // slider sets Maximum to 250. Fractions are scaled and rounded, so 0.347 shows as
                // 35.
                case Kind.Number:
                    Slider slider = (Slider)option.Control;
                    double shown = option.Scale > 0 ? Math.Round(number * option.Scale) : number;
                    slider.Minimum = Math.Min(option.Min, shown);
                    slider.Maximum = Math.Max(option.Max, shown);
                    slider.Value = shown;
                    option.ValueText.Text = ((int)shown).ToString(CultureInfo.InvariantCulture) + option.Unit;
                    break;
                case Kind.Choice:
                    ComboBox box = (ComboBox)option.Control;
                    // Items are rebuilt on every Show, so an extra item from an earlier load
                    // disappears.
                    box.Items.Clear();
                    foreach (string name in option.Names) box.Items.Add(name);
                    // Word choices match text without case; numeric choices match the value
                    // truncated to an integer.
                    int found = option.Words != null
                            ? Array.FindIndex(option.Words, w => w.Equals(value, StringComparison.OrdinalIgnoreCase))
                            : Array.IndexOf(option.Values, (int)number);
                    // A non-empty value that matches nothing is kept as a last item and selected,
                    // so a frame limit of 90 shows as "90"; an empty value selects item 0.
                    if (found < 0 && value.Length > 0)
                    {
                        option.Extra = value;
                        box.Items.Add(option.Words == null ? ((int)number).ToString(CultureInfo.InvariantCulture) : value.Replace("x", " x "));
                        found = box.Items.Count - 1;
                    }
                    box.SelectedIndex = Math.Max(0, found);
                    break;
                case Kind.Text:
                    ((TextBox)option.Control).Text = value;
                    break;
            }
        }

        // The control's value in the file's own form, as Show reads it.
        static string Current(Option option)
        {
            // Switches write Words[1] or Words[0] when they have words, otherwise 1 or 0;
            // SwitchOff writes the inverse of its box.
            switch (option.Kind)
            {
                case Kind.Switch:
                    bool on = ((CheckBox)option.Control).IsChecked == true;
                    return option.Words?[on ? 1 : 0] ?? (on ? "1" : "0");
                case Kind.SwitchOff:
                    return ((CheckBox)option.Control).IsChecked == true ? "0" : "1";
                // Scaled values are divided back, so 40 with Scale 100 gives 0.4; the rest are
                // rounded to an integer.
                case Kind.Number:
                    double value = ((Slider)option.Control).Value;
                    return option.Scale > 0 ? (value / option.Scale).ToString(CultureInfo.InvariantCulture)
                        : ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
                case Kind.Choice:
                    ComboBox box = (ComboBox)option.Control;
                    int i = box.SelectedIndex;
                    // The extra item, when there is one, is the last.
                    if (option.Extra != null && i == box.Items.Count - 1) return option.Extra;
                    // Otherwise the index maps back to the matching word or number.
                    return option.Words != null ? option.Words[i] : option.Values[i].ToString(CultureInfo.InvariantCulture);
                default:
                    // Text rows are written trimmed.
                    return ((TextBox)option.Control).Text.Trim();
            }
        }

        /// <summary>
        /// Rows without a loaded value never count as changed. Words, text and resolution compare
        /// as text, without case, against the trimmed loaded value. Numbers compare as numbers, so
        /// 1.0 and 1 match, and scaled rows allow 0.004: a loaded 0.333 shows as 33, saves as 0.33
        /// and counts as unchanged.
        /// </summary>
        static bool Changed(Option option)
        {
            if (option.Loaded == null) return false;
            string now = Current(option);
            if (option.Kind == Kind.Text || option.Words != null || option.Key == Resolution)
                return !option.Loaded.Trim().Equals(now, StringComparison.OrdinalIgnoreCase);
            double loaded = ToNumber(option.Loaded, double.NaN);
            double shown = ToNumber(now, double.NaN);
            return option.Scale > 0 ? Math.Abs(loaded - shown) > 0.004 : loaded != shown;
        }

        /// <summary>
        /// Any changed option or any binding difference makes the page dirty; Activate and ShowAll
        /// also rely on this.
        /// </summary>
        bool Dirty()
        {
            foreach (Option option in options)
                if (Changed(option)) return true;
            return BindingsChanged();
        }

        /// <summary>
        /// Target of every control's change event; ignored during Reload, which calls UpdateButtons
        /// once at its end.
        /// </summary>
        void Changed()
        {
            if (!loading) UpdateButtons();
        }

        void UpdateButtons()
        {
            bool dirty = Dirty();
            saveButton.IsEnabled = dirty;
            undoButton.IsEnabled = dirty;
        }

        /// <summary>
        /// Writes only changed options. config.qvm values go into gameConfig in memory, and ini
        /// values into their cached IniFile, which is queued for saving. Changed bindings follow,
        /// then the files on disk, then Reload.
        /// </summary>
        void Save()
        {
            string game = launcher.GameFolder;
            List<IniFile> save = new List<IniFile>();
            bool saveGame = false;
            bool overrideLod = false;
            foreach (Option option in options)
            {
                if (!Changed(option)) continue;
                if (option.File == GameFile)
                {
                    // Without a parsed config.qvm, game rows cannot be written and are skipped.
                    if (gameConfig == null) continue;
                    string value = Current(option);
                    if (option.Key == Resolution)
                    {
                        // Resolution words are width and height around an x: "1280x720" splits
                        // into 1280 and 720 for arguments 0 and 1.
                        string[] size = value.Split('x');
                        gameConfig.SetNumber(option.Section, 0, int.Parse(size[0], CultureInfo.InvariantCulture));
                        gameConfig.SetNumber(option.Section, 1, int.Parse(size[1], CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        int index = int.Parse(option.Key, CultureInfo.InvariantCulture);
                        // The stored form follows the row: words as names, scaled values as
                        // floats, the rest as integers.
                        if (option.Words != null) gameConfig.SetName(option.Section, index, value);
                        else if (option.Scale > 0) gameConfig.SetFloat(option.Section, index, (float)ToNumber(value, 0));
                        else gameConfig.SetNumber(option.Section, index, (int)ToNumber(value, 0));
                    }
                    saveGame = true;
                    // Any changed GfxOptions_ call flags the detail level for the custom setting
                    // below.
                    overrideLod |= option.Section.StartsWith("GfxOptions_");
                    continue;
                }
                IniFile file = File(game, option.File);
                // Rows with a Default use SetOrAdd, which can create the key, and always queue
                // their file; the others use Set and queue the file only when Set returns true.
                if (file != null && option.Default != null)
                {
                    file.SetOrAdd(option.Section, option.Key, Current(option));
                    if (!save.Contains(file)) save.Add(file);
                }
                else if (file != null && file.Set(option.Section, option.Key, Current(option)) && !save.Contains(file))
                    save.Add(file);
                // Saving the frame limit also records in the launcher settings whether it is 0,
                // the Unlimited item.
                if (option.File == PatchFile && option.Section == "NewFPSLimiterPatch"
                    && option.Key == "MaxRenderFPS")
                {
                    launcher.Settings.UnlimitedFrames = Current(option) == "0";
                    launcher.Settings.Save();
                }
            }
            // Only actions whose keys differ from the loaded ones are written with Bind.
            if (gameConfig != null && BindingsChanged())
            {
                foreach (KeyValuePair<string, List<string>> pair in bindings)
                {
                    List<string> before;
                    if (loadedBindings.TryGetValue(pair.Key, out before) &&
                        System.Linq.Enumerable.SequenceEqual(before, pair.Value)) continue;
                    gameConfig.Bind(pair.Key, pair.Value);
                }
                saveGame = true;
            }
            // Any changed GfxOptions_ value also sets argument 0 of the detail level call to
            // GFXOPTIONS_DETAIL_CUSTOM.
            if (overrideLod)
                gameConfig.SetName("GfxOptions_SetDetailLevelFromConfigFile", 0, "GFXOPTIONS_DETAIL_CUSTOM");
            try
            {
                if (saveGame)
                {
                    // Saving is refused while the game runs, and this IOException ends up in the
                    // error dialog below.
                    if (Game.IsRunning())
                        throw new IOException("Close IGI 2 first: it overwrites config.qvm when it closes.");
                    string path = GameConfig.PathOf(game);
                    // The backup is made only once, so later saves keep the first copy.
                    string backup = path + ".launcher-backup";
                    if (!System.IO.File.Exists(backup)) System.IO.File.Copy(path, backup);
                    byte[] data = gameConfig.Save();
                    // The new bytes are parsed back before anything is written, so if parsing
                    // throws, config.qvm is left as it was.
                    GameConfig.Parse(data);
                    // Written to a temporary file first, then File.Replace swaps it in for
                    // config.qvm.
                    string temp = path + ".tmp";
                    System.IO.File.WriteAllBytes(temp, data);
                    System.IO.File.Replace(temp, path, null);
                }
                // Ini files are saved after config.qvm, so a failure there stops them from being
                // saved as well.
                foreach (IniFile file in save) file.Save();
                launcher.Status("Settings saved.");
            }
            catch (IOException ex) { launcher.Error("Could not save", ex.Message); }
            catch (InvalidDataException ex) { launcher.Error("Could not save", ex.Message); }
            catch (UnauthorizedAccessException ex) { launcher.Error("Could not save", ex.Message + "\n\nThe game folder may need administrator rights."); }
            // Reload runs after success or failure, so the page then shows what is on disk.
            Reload();
        }

        /// <summary>
        /// The dialog edits the same ini files, so it is refused while edits are pending, because
        /// the Reload after it would discard them.
        /// </summary>
        void ShowAll()
        {
            if (!launcher.EnsureGameFolder()) return;
            if (Dirty()) { launcher.Error("Unsaved changes", "Save or undo the changes on this page first."); return; }
            AllSettingsWindow window = new AllSettingsWindow(launcher.GameFolder, new[] { PatchFile, SeltavoFile });
            window.Owner = launcher.Owner;
            window.ShowActivated = launcher.Owner.ShowActivated;
            // Reload then picks up whatever the dialog wrote.
            if (window.ShowDialog() == true) launcher.Status("Settings saved.");
            Reload();
        }

        /// <summary>
        /// Does nothing without a game folder or editor program; adds the Window argument when
        /// windowed returns true.
        /// </summary>
        void StartEditor()
        {
            string editor = launcher.HasGame ? Game.EditorProgram(launcher.GameFolder) : null;
            if (editor != null) launcher.Start(editor, "level100" + (windowed() ? " Window" : ""), "Level editor started.", false);
        }
    }
}
