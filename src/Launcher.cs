/*
 * Holds the launcher's game folder and sends each launch of IGI 2 or a companion program through
 * Start. Start first makes sure a game folder is set, asking for igi2.exe if needed. It can refuse
 * a second running copy and then saves settings. For a real game start, it writes the renderer,
 * graphics fix and frame limit files and appends their notes to the status text. A started
 * igi2.exe is then watched on its own thread, and its exit is posted back through OnUi as either a
 * closed status or a GameCrashed event.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalsaNex
{
    // The launcher's shared state and the few things every panel needs:
    // the IGI folder, finding and starting the game, and reporting a crash.
    internal sealed class Launcher
    {
        /// <summary>
        /// Start compares a failed launch's native error code with this value and shows no dialog
        /// on a match.
        /// </summary>
        private const int ErrorCancelled = 1223;

        /// <summary>
        /// Taken from the owner window so the watcher and download threads can post work back to
        /// the UI thread.
        /// </summary>
        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Starts as an empty delegate, so Start can call it without a null check.
        /// </summary>
        public Action<string> Status = delegate { };
        public readonly Settings Settings;
        public readonly Window Owner;

        public string GameFolder { get; private set; }

        public event Action FolderChanged;
        public event Action<CrashInfo> GameCrashed;
        // IGI is about to start.
        public event Action GameStarting;

        public Launcher(Settings settings, Window owner)
        {
            Settings = settings;
            Owner = owner;
            dispatcher = owner.Dispatcher;
        }

        public bool HasGame
        {
            // Computed on every read from GameFolder rather than stored.
            get { return Game.IsGameFolder(GameFolder); }
        }

        // The folder next to this exe first, then the one remembered in settings.
        public void FindGameFolder()
        {
            if (Game.IsGameFolder(Settings.LauncherFolder))
            {
                SetGameFolder(Settings.LauncherFolder);
            }
            else if (Game.IsGameFolder(Settings.GameFolder))
            {
                SetGameFolder(Settings.GameFolder);
            }
            else if (FolderChanged != null)
            {
                // When neither folder qualifies, GameFolder is left as it was, but FolderChanged
                // is still raised.
                FolderChanged();
            }
        }

        public void SetGameFolder(string folder)
        {
            GameFolder = folder;
            // Also stored in Settings, which Start saves before each launch.
            Settings.GameFolder = folder;
            if (FolderChanged != null) FolderChanged();
        }

        public bool ChooseGameFolder()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Where is igi2.exe?",
                Filter = "IGI 2 (igi2.exe)|igi2.exe",
                FileName = "igi2.exe"
            };
            // A folder is offered as the dialog's starting place only if it still holds the game.
            if (HasGame) dialog.InitialDirectory = GameFolder;

            // ShowDialog returns a nullable bool, so Cancel or closing the dialog leaves the
            // folder unchanged.
            if (dialog.ShowDialog(Owner) != true) return false;

            SetGameFolder(Path.GetDirectoryName(dialog.FileName));
            return true;
        }

        public bool EnsureGameFolder()
        {
            // HasGame is checked again after the dialog because a picked folder can be stored yet
            // still fail Game.IsGameFolder, which then returns false.
            return HasGame || (ChooseGameFolder() && HasGame);
        }

        public void OnUi(Action action)
        {
            // The action is posted asynchronously and dropped once the dispatcher is shutting
            // down.
            if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(action);
        }

        public void Error(string title, string message)
        {
            Dialog.Show(Owner, title, message);
        }

        /// <summary>
        /// Returns false if no folder is chosen, if onlyOnce finds the game running, or if the
        /// process fails to start. On success the status is done plus any notes, e.g. "Started." +
        /// " (frame limit: monitor rate)".
        /// </summary>
        public bool Start(string program, string arguments, string done, bool onlyOnce)
        {
            if (!EnsureGameFolder()) return false;
            if (onlyOnce && Game.IsRunning())
            {
                Error("IGI 2 is running", "IGI 2 is already running. Close it first.");
                return false;
            }

            Settings.Save();

            string note = (PrepareGraphics(program, arguments)
                        + PrepareFrameLimit(program, arguments));

            // Raised only for the game itself, not a dedicated server, and before Game.Start, so
            // it fires even if the start then fails.
            if (GameStarting != null && IsGame(program, arguments)) GameStarting();

            Process process;
            // Taken just before the start so CrashInfo.AfterExit has the launch time.
            var started = DateTime.Now;
            try
            {
                process = Game.Start(GameFolder, program, arguments);
            }
            catch (Win32Exception ex)
            {
                // The user said No to the admin prompt. Not an error.
                if (ex.NativeErrorCode != ErrorCancelled)
                    Error("Could not start", Path.Combine(GameFolder, program) + "\n\n" + ex.Message);
                return false;
            }

            Status(done + note);
            // Only igi2.exe is watched; any other process handle is disposed at once, and a null
            // process is left alone.
            if (process != null && program.Equals("igi2.exe", StringComparison.OrdinalIgnoreCase))
                Watch(process, started, GameFolder);
            else if (process != null)
                process.Dispose();
            return true;
        }

        // The renderer and graphics fix files before the game starts; which
        // ones is read from settings. A failed write is ignored.
        private string PrepareGraphics(string program, string arguments)
        {
            // Same test as IsGame: for other programs or a dedicated server nothing is written,
            // and the empty note adds nothing.
            if (!program.Equals("igi2.exe", StringComparison.OrdinalIgnoreCase)
                || (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) >= 0)
                return "";

            var kind = Renderer.Of(Settings.Renderer, Settings.GraphicsFix);
            string note = "";
            try
            {
                Renderer.WriteMode(GameFolder, kind);
                // The vsync default is written only for Direct3D8, and it is skipped if WriteMode
                // throws.
                if (kind == Renderer.Kind.Direct3D8) Renderer.WriteVSyncDefault(GameFolder);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // With Sachal's DX11, check the game's DLL supports it.
            if (kind == Renderer.Kind.Sachal && !Renderer.Supported(GameFolder))
                note = " (" + Renderer.Name(kind) + " needs a newer Seltavo DLL)";

            if (!Settings.GraphicsFix)
            {
                // Only our own file; one kept by hand is left where it is.
                try
                {
                    if (GraphicsFix.Current(GameFolder) == GraphicsFix.Kind.Ours)
                        GraphicsFix.Remove(GameFolder);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return note;
            }

            string fixNote;
            // If Apply fails, an uncached fix is fetched in the background with no callback, so a
            // later start may apply it.
            if (GraphicsFix.Apply(GameFolder, out fixNote)) return note; // fine; only the renderer's note
            if (!GraphicsFix.Cached) DownloadGraphicsFix(null);
            // fixNote is bracketed unless it is null or reports a kept own d3d8.dll; e.g. fixNote
            // "x" gives note + " (x)".
            return note + (fixNote != null && fixNote != "own d3d8.dll kept" ? " (" + fixNote + ")" : "");
        }

        private static bool IsGame(string program, string arguments)
        {
            return program.Equals("igi2.exe", StringComparison.OrdinalIgnoreCase)
                && (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // The frame limit and the per-refresh-rate entries before the game starts.
        private string PrepareFrameLimit(string program, string arguments)
        {
            if (!program.Equals("igi2.exe", StringComparison.OrdinalIgnoreCase)
                || (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) >= 0)
                return "";

            string note = FrameLimit.Prepare(GameFolder, Settings.UnlimitedFrames)
                ? " (frame limit: monitor rate)" : "";

            // The entries are filled beforehand from the monitor's refresh rates.
            string refresh = FrameLimit.PrepareRefresh(
                GameFolder, KeyNames.RefreshRates(), Settings.UnlimitedFrames);
            // A refresh note replaces the frame limit note instead of being appended; e.g. refresh
            // "r" returns " (r)" even when note was set.
            if (refresh == null) return note;
            return " (" + refresh + ")";
        }

        public void DownloadGraphicsFix(Action<string> done)
        {
            // Runs on a pool thread; done, when given, receives Download's error string on the UI
            // thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = GraphicsFix.Download();
                if (done != null) OnUi(delegate { done(error); });
            });
        }

        private void Watch(Process process, DateTime started, string folder)
        {
            // WaitForExit blocks until the game ends, so it runs on a background thread that does
            // not keep the launcher alive.
            new Thread(delegate()
            {
                // The watcher owns the process from here on and disposes it when done.
                using (process)
                {
                    int code, id;
                    try
                    {
                        // If the exit code or id cannot be read, the thread ends silently with no
                        // status or crash report.
                        process.WaitForExit();
                        code = process.ExitCode;
                        id = process.Id;
                    }
                    catch (InvalidOperationException) { return; }
                    catch (Win32Exception) { return; }

                    // Built off the UI thread; a null result is reported as a normal close.
                    var crash = CrashInfo.AfterExit(folder, started, id, code);
                    OnUi(delegate
                    {
                        if (crash == null) Status("IGI 2 closed.");
                        else if (GameCrashed != null) GameCrashed(crash);
                    });
                }
            })
            { IsBackground = true }.Start();
        }
    }
}
