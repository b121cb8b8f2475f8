/*
 * Starts the launcher. A link argument is either handed over or kept so the main window can join
 * it once it has loaded, and Create sets up the shared Application with its theme resources and
 * error handlers.
 */
using System;
using System.Windows;

namespace JalsaNex
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // An argument may be a link that brought the launcher up. Only a well formed link
            // counts, so a stray argument from somewhere else is ignored.
            string link = null;
            // When several arguments are well formed links, the last one wins.
            foreach (var arg in args) if (Links.Address(arg) != null) link = arg;
            // When Links.HandOver returns true, this process ends with 0 and no window is made.
            if (link != null && Links.HandOver(link)) return 0;
            var app = LauncherApp.Create();
            var window = new MainWindow(Settings.Load());
            if (link != null) window.Loaded += delegate { window.JoinLink(link); };
            return app.Run(window);
        }
    }

    public static class LauncherApp
    {
        public static Application Create()
        {
            var app = Application.Current ?? new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Assigning Resources replaces the whole dictionary, so the logos have to be merged
            // after it.
            app.Resources = Xaml.Load<ResourceDictionary>("Theme.xaml");
            app.Resources.MergedDictionaries.Add(Xaml.Load<ResourceDictionary>("Logos.xaml"));
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Reports.LogLauncherError(e.Exception);
                Dialog.Show(app.MainWindow, "Something went wrong", e.Exception.Message + "\n\nSaved to " + Reports.LauncherErrorLog + ". Send it from Settings, Reports.");
                // Marking the exception handled keeps the launcher running after the dialog. The
                // domain handler below can only log.
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                var exception = e.ExceptionObject as Exception;
                if (exception != null) Reports.LogLauncherError(exception);
            };
            return app;
        }
    }
}
