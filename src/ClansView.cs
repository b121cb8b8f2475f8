/*
 * Drives the Clans tab of the launcher window: it loads its layout from ClansView.xaml, wires
 * every button, and redraws from the shared ClanDirectory whenever that raises Changed. The left
 * side lists all known clans with a live search filter; the right side shows either the make/join
 * panel or the player's own clan, with leader-only settings. Every request to change clan data
 * goes through Send, which lets only one request run at a time and reports errors in the message
 * line. Success callbacks hand the answer back to the directory through Use, which in turn
 * triggers Changed and so a full redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace JalsaNex
{
    // The whole Clans tab: browse, make, join and run clans.
    internal sealed class ClansView
    {
        /// <summary>
        /// The element placed in the tab; every control below is looked up inside it by name, so
        /// the XAML names must match the strings used here.
        /// </summary>
        public readonly FrameworkElement Root;
        private readonly Launcher launcher;
        private readonly ClanDirectory clans;
        /// <summary>
        /// Read on each use rather than stored, so the name typed at the bottom of the window is
        /// current when a clan is made or joined.
        /// </summary>
        private readonly Func<string> playerName;
        /// <summary>
        /// Returns the address this PC is playing on, or null; used to prefill the server box for a
        /// leader.
        /// </summary>
        private readonly Func<string> ownServer;
        private readonly ListBox clanList;
        private readonly TextBox searchBox;
        private readonly TextBlock message;
        private byte[] newLogo;     // the picture chosen while making a clan
        /// <summary>
        /// Set while a request is out; Send drops any further request until the answer or error
        /// arrives, so double clicks do not send twice.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Builds the view from the XAML and hooks all handlers; the directory's Changed event is
        /// hooked last, so later changes redraw the whole tab.
        /// </summary>
        public ClansView(Launcher launcher, ClanDirectory clans, Func<string> playerName, Func<string> ownServer)
        {
            this.launcher = launcher;
            this.clans = clans;
            this.playerName = playerName;
            this.ownServer = ownServer;
            Root = Xaml.Load<FrameworkElement>("ClansView.xaml");
            clanList = Xaml.Find<ListBox>(Root, "ClanList");
            searchBox = Xaml.Find<TextBox>(Root, "ClanSearchBox");
            message = Xaml.Find<TextBlock>(Root, "ClanMessage");

            searchBox.TextChanged += delegate { ShowList(); };
            Xaml.Find<Button>(Root, "ClanRefreshButton").Click += delegate { clans.Refresh(); };
            // One handler on the list catches clicks from every row's button; the button's Tag
            // carries that clan's Discord link, so no per-row wiring is needed.
            clanList.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                Button button = e.OriginalSource as Button;
                if (button != null && button.Tag is string)
                {
                    OpenDiscord((string)button.Tag);
                }
            }));
            Xaml.Find<Button>(Root, "PickLogoButton").Click += delegate { PickNewLogo(); };
            Xaml.Find<Button>(Root, "CreateClanButton").Click += delegate { Create(); };
            Xaml.Find<Button>(Root, "JoinClanButton").Click += delegate { Join(); };
            Xaml.Find<Button>(Root, "LeaveClanButton").Click += delegate { Leave(); };
            Xaml.Find<Button>(Root, "MyDiscordButton").Click += delegate
            {
                // Mine is null when the player has no clan, so the click does nothing then.
                if (clans.Mine != null) OpenDiscord(clans.Mine.Clan.Discord);
            };
            Xaml.Find<Button>(Root, "CopyInviteButton").Click += delegate
            {
                // The status line is only updated when the clipboard accepted the text.
                if (clans.Mine != null && Copy(clans.Mine.Invite))
                {
                    launcher.Status("Invite code " + clans.Mine.Invite + " copied.");
                }
            };
            Xaml.Find<Button>(Root, "NewInviteButton").Click += delegate
            {
                // Asks the server for a fresh invite code; the new one arrives in the answer and
                // is shown after Use redraws.
                Change("edit", new Dictionary<string, object> { { "newInvite", true } }, "New invite code made. The old one stops working.");
            };
            Xaml.Find<Button>(Root, "AddServerButton").Click += delegate { AddServer(); };
            // Each server row's remove button carries its address as Tag; clicking it sends a
            // removal for that address.
            Xaml.Find<ItemsControl>(Root, "MyServerList").AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                Button button = e.OriginalSource as Button;
                if (button != null && button.Tag is string)
                {
                    Change("server", new Dictionary<string, object> { { "address", (string)button.Tag }, { "remove", true } }, (string)button.Tag + " is no longer a clan server.");
                }
            }));
            Xaml.Find<Button>(Root, "SaveDiscordButton").Click += delegate { SaveDiscord(); };
            Xaml.Find<Button>(Root, "ChangeLogoButton").Click += delegate { ChangeLogo(); };
            Xaml.Find<Button>(Root, "RemoveLogoButton").Click += delegate
            {
                Change("edit", new Dictionary<string, object> { { "logo", "" } }, "Logo removed.");
            };
            // Member buttons carry "action|member" tags, for example "rank|Sam" splits at the bar
            // into action "rank" and member "Sam". A tag without a bar, or no clan, is ignored.
            Xaml.Find<ItemsControl>(Root, "MemberList").AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                Button button = e.OriginalSource as Button;
                string tag = button == null ? null : button.Tag as string;
                int bar = tag == null ? -1 : tag.IndexOf('|');
                if (bar < 0 || clans.Mine == null) return;
                string action = tag.Substring(0, bar), member = tag.Substring(bar + 1);
                if (action == "remove")
                {
                    if (Dialog.Ask(launcher.Owner, "Remove " + member + "?", member + " leaves the clan."))
                    {
                        Change("kick", new Dictionary<string, object> { { "member", member } }, member + " was removed from the clan.");
                    }
                }
                else if (action == "rank")
                {
                    // Toggles the rank: a member not yet among the moderators is promoted, a
                    // moderator is demoted.
                    bool moderator = !clans.Mine.Clan.Moderators.Contains(member);
                    Change("rank", new Dictionary<string, object> { { "member", member }, { "moderator", moderator } }, member + (moderator ? " is a moderator now." : " is a member again."));
                }
                else if (action == "lead")
                {
                    // Removing and handing over leadership are confirmed first; a rank change is
                    // sent at once.
                    if (Dialog.Ask(launcher.Owner, "Make " + member + " the leader?", member + " takes over the clan. You become a moderator."))
                    {
                        Change("lead", new Dictionary<string, object> { { "member", member } }, member + " leads the clan now.");
                    }
                }
            }));
            // Any update to the directory, from a refresh or from Use, redraws both sides of the
            // tab.
            clans.Changed += Show;
        }

        // The Clans tab was opened: show what is there and ask for a fresh list.
        public void Activate()
        {
            // Draws the cached data first so the tab is not blank, then asks for a new list, whose
            // arrival redraws through Changed.
            Show();
            clans.Refresh();
        }

        private void Show()
        {
            ShowList();
            ShowMine();
        }

        // The browser on the left: every clan, biggest first, filtered by tag,
        // name or member, each with its logo, member count and Discord link.
        private void ShowList()
        {
            // The filter is trimmed, so a search of only spaces shows every clan.
            string search = searchBox.Text.Trim();
            List<ClanRow> rows = new List<ClanRow>();
            // Sorted by member count, largest first; clans with equal counts are ordered by tag
            // ignoring case, so "ab" and "AB" sort together.
            foreach (ClanInfo clan in clans.List.OrderByDescending(delegate(ClanInfo c) { return c.Members.Count; }).ThenBy(delegate(ClanInfo c) { return c.Tag; }, StringComparer.OrdinalIgnoreCase))
            {
                if (search.Length > 0 && !Matches(clan, search)) continue;
                rows.Add(new ClanRow
                {
                    Clan = clan,
                    Tag = clan.Tag,
                    TagText = "[" + clan.Tag + "] ",
                    Name = clan.Name,
                    Sub = Count(clan.Members.Count, "member") + "  ·  " + Count(clan.Servers.Count, "server") + (clan.Leader.Length > 0 ? "  ·  led by " + clan.Leader : ""),
                    MembersTip = string.Join("\n", clan.Members.ToArray()),
                    Logo = clans.Logo(clan),
                    Discord = clan.Discord,
                    DiscordVisibility = clan.Discord.Length > 0 ? Visibility.Visible : Visibility.Collapsed
                });
            }
            // New row objects are built each time, so the selection is restored by clan Id rather
            // than by reference; if the picked clan is filtered out, nothing stays selected.
            object picked = clanList.SelectedItem;
            clanList.ItemsSource = rows;
            if (picked is ClanRow)
            {
                clanList.SelectedItem = rows.FirstOrDefault(delegate(ClanRow r) { return r.Clan.Id == ((ClanRow)picked).Clan.Id; });
            }
            int people = clans.List.Sum(delegate(ClanInfo c) { return c.Members.Count; });
            // The count line shows "Loading clans..." until the first load, the error when loading
            // failed and nothing is cached, otherwise totals such as "3 clans, 12 players, 1
            // shown" when a filter hides some.
            Text("ClanCountText", !clans.Loaded ? "Loading clans..." : clans.Error != null && clans.List.Count == 0 ? clans.Error : Count(clans.List.Count, "clan") + ", " + Count(people, "player") + (rows.Count != clans.List.Count ? ", " + rows.Count + " shown" : ""));
            // The empty note is blank while loading or when rows are shown; otherwise it tells
            // apart a filter with no match, a load error and a list that is really empty.
            Text("ClanEmptyText", rows.Count > 0 || !clans.Loaded ? "" : clans.List.Count > 0 ? "No clan or player matches." : clans.Error != null ? "Could not load clans. " + clans.Error : "No clans yet. Make the first one.");
        }

        /// <summary>
        /// Case-insensitive substring match against the tag, the name, and each member name in
        /// turn.
        /// </summary>
        private static bool Matches(ClanInfo clan, string search)
        {
            return clan.Tag.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || clan.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || clan.Members.Any(delegate(string m) { return m.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        // The right side: the make/join panel when you have no clan, your clan's
        // card instead. The leader also sees the settings that change it.
        private void ShowMine()
        {
            MyClan mine = clans.Mine;
            Xaml.Find<FrameworkElement>(Root, "NoClanPanel").Visibility = mine == null ? Visibility.Visible : Visibility.Collapsed;
            Xaml.Find<FrameworkElement>(Root, "ClanPanel").Visibility = mine == null ? Visibility.Collapsed : Visibility.Visible;
            // The preview of the logo chosen for a new clan is drawn even when the player already
            // has a clan, so it is refreshed on every call.
            Xaml.Find<Border>(Root, "NewLogo").Background = newLogo == null ? null : Brush(newLogo);
            if (mine == null) return;

            ClanInfo clan = mine.Clan;
            Xaml.Find<Run>(Root, "MyTagText").Text = "[" + clan.Tag + "] ";
            Xaml.Find<Run>(Root, "MyNameText").Text = clan.Name;
            Brush logo = clans.Logo(clan);
            Text("MyTagMark", clan.Tag);
            // The tag letters stand in for the logo when the clan has none or its picture cannot
            // be made into a brush.
            Xaml.Find<TextBlock>(Root, "MyTagMark").Visibility = logo == null ? Visibility.Visible : Visibility.Collapsed;
            Xaml.Find<Border>(Root, "MyLogo").Background = logo;
            Text("MyYouText", "You play as " + Clans.RegisteredGameName(clan.Tag, mine.Name) + (mine.Leader ? "  ·  leader" : mine.Moderator ? "  ·  moderator" : ""));
            Button discord = Xaml.Find<Button>(Root, "MyDiscordButton");
            discord.IsEnabled = clan.Discord.Length > 0;
            discord.ToolTip = clan.Discord.Length > 0 ? clan.Discord : "No Discord link yet.";

            Xaml.Find<FrameworkElement>(Root, "LeaderPanel").Visibility = mine.Leader ? Visibility.Visible : Visibility.Collapsed;
            if (mine.Leader)
            {
                Text("InviteText", mine.Invite);
                Xaml.Find<ItemsControl>(Root, "MyServerList").ItemsSource = clan.Servers.ToList();
                // An empty address box gets what this PC is playing on, unless
                // that is already a clan server.
                TextBox box = Xaml.Find<TextBox>(Root, "ServerBox");
                string own = ownServer.Invoke();
                // The box is only filled when empty, so an address the leader is typing is not
                // replaced by a redraw.
                if (box.Text.Length == 0 && own != null && !clan.Servers.Contains(own))
                {
                    box.Text = own;
                }
                // The hint names the clan's Verify value, which the leader can put in a server's
                // name when adding it from another PC.
                Text("ServerHint", (clan.Servers.Count == 0 ? "Clan servers show the logo in the server list. " : "") + "Add from the PC that runs it, or put " + mine.Verify + " in its name, then press Add.");
                TextBox discordBox = Xaml.Find<TextBox>(Root, "EditDiscordBox");
                // Skipped while the box has keyboard focus, so a redraw caused by another change
                // does not overwrite the link being typed.
                if (!discordBox.IsKeyboardFocused) discordBox.Text = clan.Discord;
                Xaml.Find<Button>(Root, "RemoveLogoButton").Visibility = clan.Logo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            Text("MembersLabel", "MEMBERS (" + clan.Members.Count + ")");
            // Rank, lead and remove buttons are shown only to the leader and never on the leader's
            // own row; their Tags follow the "action|member" form read by the member list handler.
            Xaml.Find<ItemsControl>(Root, "MemberList").ItemsSource = clan.Members.Select(delegate(string m) { return new MemberRow
            {
                Name = m,
                TagText = Clans.DisplayTag(clan.Tag, m),
                Bare = Clans.BaseName(clan.Tag, m),
                Note = (m == clan.Leader ? "  leader" : clan.Moderators.Contains(m) ? "  moderator" : "") + (m == mine.Name ? "  you" : ""),
                ActionsVisibility = mine.Leader && m != mine.Name ? Visibility.Visible : Visibility.Collapsed,
                RankTag = "rank|" + m,
                RankTip = clan.Moderators.Contains(m) ? "Moderator (click to demote)" : "Make moderator",
                RankOpacity = clan.Moderators.Contains(m) ? 1.0 : 0.45,
                LeadTag = "lead|" + m,
                RemoveTag = "remove|" + m
            }; }).ToList();
        }

        // Pick a picture for the clan while making it; applied with the Create.
        private void PickNewLogo()
        {
            // A cancelled dialog or an unreadable file gives null, which keeps any picture chosen
            // before.
            byte[] logo = AskLogo();
            if (logo != null)
            {
                newLogo = logo;
                ShowMine();
            }
        }

        // A logo for the clan being made, from a picture file.
        public void UseLogo(string path)
        {
            newLogo = Clans.MakeLogo(path);
            ShowMine();
        }

        // A file dialog for a picture, made into a logo; null if none was chosen
        // or the file is not a readable image.
        private byte[] AskLogo()
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = "Clan logo", Filter = "Pictures (*.png; *.jpg; *.jpeg; *.bmp; *.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            // Anything but a confirmed choice, including a closed dialog, returns null.
            if (dialog.ShowDialog(launcher.Owner) != true) return null;
            try
            {
                return Clans.MakeLogo(dialog.FileName);
            }
            catch (Exception error)
            {
                // Only file and image reading errors become a message; any other exception is
                // rethrown.
                if (!(error is System.IO.IOException || error is NotSupportedException || error is System.IO.FileFormatException || error is System.UnauthorizedAccessException || error is ArgumentException)) throw;
                Say("That picture cannot be read: " + error.Message);
                return null;
            }
        }

        // What you play as in this clan, from the player name box.
        private string BaseName(string tag)
        {
            // Clans.BaseName decides how the typed name relates to the tag; the result is what is
            // sent as the player.
            return Clans.BaseName(tag, playerName.Invoke());
        }

        // True when the player name box has a name that fits this clan's tag;
        // otherwise the message above the panel says what to do first.
        private bool CanUsePlayerName(string tag)
        {
            // The tag is passed so the length is measured for this clan; MaxBaseName gives the
            // room left once the tag and a space are added.
            int left = BaseName(tag).Length;
            int max = Clans.MaxBaseName(tag, null);
            if (left == 0)
            {
                Say("Type your player name at the bottom first.");
                return false;
            }
            if (left > max)
            {
                Say("Shorten your player name to " + max + " characters to leave room for the clan tag and space.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the inputs in order and stops at the first problem with one message: tag, name
        /// length, Discord link, then player name.
        /// </summary>
        private void Create()
        {
            string tag = Xaml.Find<TextBox>(Root, "NewTagBox").Text.Trim();
            string name = Xaml.Find<TextBox>(Root, "NewNameBox").Text.Trim();
            // Clans.Discord returns null for text it does not accept as a Discord invite.
            string discord = Clans.Discord(Xaml.Find<TextBox>(Root, "NewDiscordBox").Text);
            if (!Clans.ValidTag(tag))
            {
                Say("A clan tag is 2 to 4 letters or digits, like NX.");
                return;
            }
            if (name.Length < 3)
            {
                Say("The name needs at least 3 characters.");
                return;
            }
            if (discord == null)
            {
                Say("Use a Discord invite, like discord.gg/abc123.");
                return;
            }
            if (!CanUsePlayerName(tag)) return;
            Dictionary<string, object> body = new Dictionary<string, object> { { "tag", tag }, { "name", name }, { "discord", discord }, { "player", BaseName(tag) } };
            // The chosen picture goes as Base64 text inside the request body; without one no logo
            // field is sent.
            if (newLogo != null) body["logo"] = Convert.ToBase64String(newLogo);
            Send("create", body, delegate(Dictionary<string, object> answer)
            {
                // Inputs and the picked logo are cleared only on success, so a failed create keeps
                // what was typed.
                newLogo = null;
                Xaml.Find<TextBox>(Root, "NewTagBox").Text = "";
                Xaml.Find<TextBox>(Root, "NewNameBox").Text = "";
                Xaml.Find<TextBox>(Root, "NewDiscordBox").Text = "";
                // Create and join pass Clans.KeyOf(answer) to Use, while edits made through Change
                // pass null.
                clans.Use(answer, Clans.KeyOf(answer));
                launcher.Status("Clan [" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name + " made. You play as " + Clans.RegisteredGameName(clans.Tag, clans.Mine.Name) + ".");
            });
        }

        private void Join()
        {
            string invite = Xaml.Find<TextBox>(Root, "InviteBox").Text.Trim();
            if (invite.Length == 0)
            {
                Say("Paste an invite code.");
                return;
            }
            // The tag is taken from the text before the first dash: "NX-abc" gives "NX". With no
            // dash, or a dash first, the tag is empty, and the player name is checked against
            // that.
            int cut = invite.IndexOf('-');
            string tag = cut > 0 ? invite.Substring(0, cut) : "";
            if (!CanUsePlayerName(tag)) return;
            Send("join", new Dictionary<string, object> { { "invite", invite }, { "player", BaseName(tag) } }, delegate(Dictionary<string, object> answer)
            {
                Xaml.Find<TextBox>(Root, "InviteBox").Text = "";
                clans.Use(answer, Clans.KeyOf(answer));
                launcher.Status("You joined [" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name + ". You play as " + Clans.RegisteredGameName(clans.Tag, clans.Mine.Name) + ".");
            });
        }

        private void Leave()
        {
            if (clans.Mine == null) return;
            // The clan's label is taken before sending, because Forget clears Mine and the status
            // line still needs it.
            string clan = "[" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name;
            // The warning in the dialog depends on the case: last member deletes the clan, a
            // leader passes leadership on, anyone else needs an invite to return.
            bool last = clans.Mine.Clan.Members.Count <= 1;
            if (!Dialog.Ask(launcher.Owner, "Leave " + clan + "?", last ? "You are its last member, so the clan is deleted." : clans.Mine.Leader ? "The member who joined first becomes the leader." : "Coming back needs an invite code."))
            {
                return;
            }
            Send("leave", new Dictionary<string, object>(), delegate(Dictionary<string, object> answer)
            {
                clans.Forget();
                launcher.Status("You left " + clan + ".");
            });
        }

        private void AddServer()
        {
            string address = Xaml.Find<TextBox>(Root, "ServerBox").Text.Trim();
            // The address must parse and also contain a colon, so a bare host without a port is
            // refused.
            if (Game.ParseAddress(address) == null || address.IndexOf(':') < 0)
            {
                Say("A server address looks like 1.2.3.4:26001.");
                return;
            }
            // The box is emptied only after the server accepts the address.
            Change("server", new Dictionary<string, object> { { "address", address } }, address + " is a clan server now.", delegate { Xaml.Find<TextBox>(Root, "ServerBox").Text = ""; });
        }

        private void SaveDiscord()
        {
            string discord = Clans.Discord(Xaml.Find<TextBox>(Root, "EditDiscordBox").Text);
            if (discord == null)
            {
                Say("Use a Discord invite, like discord.gg/abc123.");
                return;
            }
            // An accepted empty link clears the Discord link, which the status text reports as
            // removed.
            Change("edit", new Dictionary<string, object> { { "discord", discord } }, discord.Length > 0 ? "Discord link saved." : "Discord link removed.");
        }

        private void ChangeLogo()
        {
            byte[] logo = AskLogo();
            if (logo != null)
            {
                Change("edit", new Dictionary<string, object> { { "logo", Convert.ToBase64String(logo) } }, "New logo saved.");
            }
        }

        private void Change(string action, Dictionary<string, object> body, string done)
        {
            Change(action, body, done, null);
        }

        /// <summary>
        /// Common path for edits to an existing clan: the answer replaces the directory's copy, the
        /// status line reports done, then the optional after step runs.
        /// </summary>
        private void Change(string action, Dictionary<string, object> body, string done, Action after)
        {
            Send(action, body, delegate(Dictionary<string, object> answer)
            {
                clans.Use(answer, null);
                launcher.Status(done);
                if (after != null) after();
            });
        }

        // One change at a time: busy until the answer comes back.
        private void Send(string action, Dictionary<string, object> body, Action<Dictionary<string, object>> done)
        {
            // A request made while another is out is dropped, not queued.
            if (busy) return;
            busy = true;
            // The message line is cleared before each request, so only this request's error shows.
            Say(null);
            Root.Cursor = System.Windows.Input.Cursors.AppStarting;
            clans.Run(action, body, delegate(Dictionary<string, object> answer)
            {
                // Busy and the cursor are reset before the callback runs, so a callback may itself
                // start a new request.
                busy = false;
                Root.Cursor = null;
                try
                {
                    done(answer);
                }
                catch (ClanException error)
                {
                    Say(error.Message);
                }
            }, delegate(ClanException error)
            {
                busy = false;
                Root.Cursor = null;
                // When the server says the player is not a member, the local clan is dropped and
                // the tab returns to the make/join panel.
                if (error.NotMember)
                {
                    clans.Forget();
                    Say("You are no longer in a clan.");
                    return;
                }
                Say(error.Message);
            });
        }

        private void Say(string text)
        {
            // Null or empty text hides the line altogether.
            message.Text = text ?? "";
            message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // What the info line says now; empty when it says nothing.
        public string Message { get { return message.Visibility == Visibility.Visible ? message.Text : ""; } }

        // Opens a Discord link in the web browser; only a link that still looks
        // like one is opened.
        private void OpenDiscord(string link)
        {
            // A link that fails SafeDiscord is ignored without a message; only a failed launch of
            // a valid link shows it for manual copying.
            if (Clans.SafeDiscord(link) && !Clans.OpenDiscord(link))
            {
                Say("No web browser opened. The link is " + link);
            }
        }

        private static Brush Brush(byte[] png)
        {
            BitmapSource picture = Clans.Picture(png);
            // UniformToFill fills the logo area and crops the picture rather than leaving bars.
            return picture == null ? null : new ImageBrush(picture) { Stretch = Stretch.UniformToFill, };
        }

        private static bool Copy(string text)
        {
            try
            {
                // Clipboard.SetText can throw an ExternalException when the clipboard is held by
                // another program; that is reported as false.
                Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException)
            {
                return false;
            }
        }

        private static string Count(int n, string what)
        {
            // Adds "s" for every count but one, so 0 gives "0 clans" and 1 gives "1 clan";
            // invariant culture keeps digits unformatted.
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + what + (n == 1 ? "" : "s");
        }

        // Text is plain, so a clan name with odd characters shows as it is.
        private void Text(string name, string text)
        {
            // TextBlock.Text is set directly, not parsed as markup.
            Xaml.Find<TextBlock>(Root, name).Text = text;
        }
    }
}
