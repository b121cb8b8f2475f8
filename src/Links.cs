using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace JalsaNex
{
    // The igi2://<address> links: a running launcher is handed the link,
    // and invite links point at the invite site.
    public static class Links
    {
        public const string Scheme = "igi2";
        public const string InviteRoot = "https://api.gamemods.example/join/";

        // Per account: one listener, and an exe run by another user never
        // joins the listener.
        private static string PipeName
        {
            get
            {
                // The account SID in the name keeps each user's launchers on their own pipe.
                string sid = WindowsIdentity.GetCurrent().User.Value;
                return "JalsaNex.Links." + sid;
            }
        }

        // The address part of an igi2:// link, or null when the link is not
        // one: the scheme may be upper case, and the rest is checked with
        // the same parser the game is started with.
        public static string Address(string link)
        {
            if (string.IsNullOrEmpty(link)) return null;
            if (!link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return null;

            string address = link.Substring(Scheme.Length + 1).TrimStart('/');

            // Strip any path, query, or fragment a browser or another app
            // may have added, rather than refusing an otherwise-valid address.
            int end = address.IndexOfAny(new char[] { '/', '?', '#' });
            if (end >= 0) address = address.Substring(0, end);

            // The address may arrive percent-encoded; it is decoded before
            // it is checked.
            address = Uri.UnescapeDataString(address);
            return Game.ParseAddress(address) == null ? null : address;
        }

        public static string Invite(string address)
        {
            return InviteRoot + address;
        }

        public static string Make(string address)
        {
            return Scheme + "://" + address;
        }

        public static void Register(string exe)
        {
            // The quotes protect a path containing a space.
            string command = "\"" + exe + "\" \"%1\"";

            using (var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
            {
                if (root == null) return;

                using (var key = root.CreateSubKey(@"shell\open\command"))
                {
                    // Already pointed at this exe: nothing to write.
                    if (key != null && command.Equals(key.GetValue("") as string, StringComparison.OrdinalIgnoreCase))
                        return;

                    // The empty "URL Protocol" value is what makes Windows treat this class as a
                    // link scheme.
                    root.SetValue("", "URL:IGI 2 server");
                    root.SetValue("URL Protocol", "");

                    using (var icon = root.CreateSubKey("DefaultIcon"))
                    {
                        if (icon != null) icon.SetValue("", "\"" + exe + "\",0");
                    }

                    // The command is written last, so a registration cut short fails the check
                    // above and is redone next time.
                    if (key != null) key.SetValue("", command);
                }
            }
        }

        public static void Unregister()
        {
            // False: a scheme that is not registered is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Scheme, false); }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (IOException) { }
        }

        // Another launcher already owns this account's listener: hand the
        // link to it. Fails fast when nobody is listening.
        public static bool HandOver(string link)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 400 ms, so a launcher with no running listener goes on without
                    // a long stall.
                    client.Connect(400);
                    var bytes = Encoding.UTF8.GetBytes(link);
                    client.Write(bytes, 0, bytes.Length);
                    // The listener reads to the end of the stream, so the link ends when this
                    // client closes.
                    client.Flush();
                    return true;
                }
            }
            catch (TimeoutException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static IDisposable Listen(Action<string> onLink)
        {
            // The listening thread starts at once; disposing the result stops it.
            return new PipeListener(PipeName, onLink);
        }

        // One instance per account takes the name; every other launcher
        // finds it at Connect. A link read on a pipe thread is passed to the
        // handler.
        private sealed class PipeListener : IDisposable
        {
            private readonly string name;
            private readonly Action<string> onLink;
            private volatile bool stopped;
            private volatile NamedPipeServerStream active;

            public PipeListener(string name, Action<string> onLink)
            {
                this.name = name;
                this.onLink = onLink;
                new System.Threading.Thread(Run) { IsBackground = true, Name = "link pipe" }.Start();
            }

            private void Run()
            {
                while (!stopped)
                {
                    NamedPipeServerStream pipe = null;
                    try
                    {
                        // One instance only; after each sender the pipe is closed and made again,
                        // so links are taken one connection at a time.
                        pipe = new NamedPipeServerStream(
                            name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                        // Published so Dispose can close the pipe and break out of
                        // WaitForConnection.
                        active = pipe;
                        pipe.WaitForConnection();
                        // Dispose may have closed the pipe while it waited; stop rather than read.
                        if (stopped) break;

                        // A link longer than 2048 characters is ignored.
                        using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                        {
                            // Reads until the sender closes; Trim drops a trailing newline.
                            string link = reader.ReadToEnd().Trim();
                            // The link is checked again with Address, and the handler runs on this
                            // thread, so the next sender waits until it returns.
                            if (link.Length > 0 && link.Length <= 2048 && Links.Address(link) != null)
                                onLink(link);
                        }
                    }
                    catch (IOException)
                    {
                        // A sender that is gone, or a stop; the loop goes on.
                    }
                    catch (ObjectDisposedException)
                    {
                        // Disposed by Dispose; the next pass sees stopped.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // The pipe name was refused; more passes won't help.
                        break;
                    }
                    finally
                    {
                        active = null;
                        if (pipe != null)
                        {
                            try { pipe.Dispose(); } catch { }
                        }
                    }
                }
            }

            public void Dispose()
            {
                // Set before closing the pipe, so the loop ends instead of making a new one.
                stopped = true;
                var pipe = active;
                if (pipe != null)
                {
                    try { pipe.Dispose(); } catch { }
                }
            }
        }
    }
}
