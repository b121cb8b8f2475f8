using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    /// <summary>
    /// The rules for clan tags, names and links. A clan member plays as "[TAG] Name": the tag, a
    /// space, then the base name the board keeps for them.
    /// </summary>
    public static class Clans
    {
        private const int LogoSize = 96;

        // The line said in the server's chat when a member arrives; null for no clan or a player
        // who is not in it.
        public static string ArrivalText(ClanInfo clan, string player)
        {
            if (clan == null || player == null) return null;
            string name = BaseName(clan.Tag, player);
            if (!clan.Members.Contains(name)) return null;
            return "[" + clan.Tag + "] " + name + " of " + clan.Name + " has arrived.";
        }

        // The name without the clan tag in front: "[NX] Bob" and "Bob" both give "Bob".
        public static string BaseName(string tag, string name)
        {
            string text = (name ?? "").Trim();
            if (!string.IsNullOrEmpty(tag) && text.StartsWith("[" + tag + "]", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(tag.Length + 2).Trim();
            return text;
        }

        public static string DisplayTag(string tag, string member)
        {
            return string.IsNullOrEmpty(tag) ? "" : "[" + tag + "] ";
        }

        // The name to play under: the typed base name, or the registered one when nothing is
        // typed, behind the tag.
        public static string FullName(string tag, string typed, string registered)
        {
            string name = BaseName(tag, typed);
            if (name.Length == 0) name = BaseName(tag, registered);
            return string.IsNullOrEmpty(tag) ? name : DisplayTag(tag, name) + name;
        }

        public static string RegisteredGameName(string tag, string registered)
        {
            return DisplayTag(tag, registered) + BaseName(tag, registered);
        }

        // How long the base name may be so the whole fits the game's limit.
        public static int MaxBaseName(string tag, string registered)
        {
            return Game.MaxNameLength - DisplayTag(tag, registered).Length;
        }

        public static bool ValidTag(string tag)
        {
            return tag != null && Regex.IsMatch(tag, "^[A-Za-z0-9]{2,4}$");
        }

        // The invite link from what was typed: null when it is not a Discord invite, "" when
        // nothing was typed.
        public static string Discord(string text)
        {
            string link = (text ?? "").Trim();
            if (link.Length == 0) return "";
            var match = Regex.Match(link, @"^(?:https?://)?(?:www\.)?(?:discord\.gg|discord(?:app)?\.com/invite)/([A-Za-z0-9-]{2,32})/?$", RegexOptions.IgnoreCase);
            return match.Success ? "https://discord.gg/" + match.Groups[1].Value : null;
        }

        // Only a link in the form Discord gives is opened.
        public static bool SafeDiscord(string link)
        {
            return !string.IsNullOrEmpty(link) && Discord(link) == link;
        }

        public static bool OpenDiscord(string link)
        {
            if (!SafeDiscord(link)) return false;
            try { Process.Start(link); return true; }
            catch (Exception) { return false; }
        }

        // The membership key the board hands out with a create or a join.
        public static string KeyOf(System.Collections.Generic.Dictionary<string, object> answer)
        {
            object key;
            return answer != null && answer.TryGetValue("key", out key) ? key as string : null;
        }

        // A picture file made into a square PNG logo.
        public static byte[] MakeLogo(string path)
        {
            BitmapFrame picture;
            using (var stream = File.OpenRead(path))
                picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            double scale = (double)LogoSize / Math.Max(picture.PixelWidth, picture.PixelHeight);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(picture, new System.Windows.Media.ScaleTransform(scale, scale))));
            using (var memory = new MemoryStream())
            {
                encoder.Save(memory);
                return memory.ToArray();
            }
        }

        public static BitmapSource Picture(byte[] png)
        {
            try
            {
                using (var stream = new MemoryStream(png))
                {
                    var picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    picture.Freeze();
                    return picture;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
