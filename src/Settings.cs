using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    /// <summary>
    /// The launcher's own choices, kept between runs in %LOCALAPPDATA%\JalsaNex\settings.ini:
    /// every field below under [Launcher], the favourite servers under [Favourites] and the
    /// remembered server passwords under [Passwords].
    /// </summary>
    public sealed class Settings
    {
        public string GameFolder = "";
        public string Name = "";
        public bool Windowed;
        public bool BorderlessWindowed;
        public bool GraphicsFix;
        public bool UnlimitedFrames;
        public bool StartMenuEntry = true;
        public bool AutoUpdate = true;
        public bool HideEmpty;
        public bool FavouritesOnly;
        public bool OpenRouterPort;
        public bool ClanAnnounce;
        // "dx11", "dgvoodoo", "dx8", or "" for the choice that follows GraphicsFix.
        public string Renderer = "";
        // An empty address means the launcher's built-in one.
        public string UpdateUrl = "";
        public string MarketUrl = "";
        public string ReportUrl = "";
        public string ClanUrl = "";
        public string DownloadsFolder = "";
        public string Address = "";
        public string Contact = "";
        public string SeltavoStaffToken = "";
        public long UpdateSerial;
        public int LastMission;

        // "ip:port" of each favourite server.
        public readonly List<string> Favourites = new List<string>();
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();

        private const string Section = "Launcher";
        private const string FavouritesSection = "Favourites";
        private const string PasswordsSection = "Passwords";

        public static string LauncherFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string FilePath
        {
            get { return Path.Combine(Reports.DataFolder, "settings.ini"); }
        }

        // Never null: a missing or unreadable file gives the defaults.
        public static Settings Load()
        {
            var settings = new Settings();
            IniFile ini;
            try { ini = IniFile.Load(FilePath); }
            catch (IOException) { return settings; }
            catch (UnauthorizedAccessException) { return settings; }
            foreach (var entry in ini.Entries())
            {
                string value = Uri.UnescapeDataString(entry.Value);
                if (entry.Section.Equals(FavouritesSection, StringComparison.OrdinalIgnoreCase))
                    settings.Favourites.Add(Uri.UnescapeDataString(entry.Key));
                else if (entry.Section.Equals(PasswordsSection, StringComparison.OrdinalIgnoreCase))
                    settings.passwords[Uri.UnescapeDataString(entry.Key)] = value;
                else if (entry.Section.Equals(Section, StringComparison.OrdinalIgnoreCase))
                {
                    var field = typeof(Settings).GetField(entry.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (field == null || field.IsInitOnly) continue;
                    // A value that does not parse keeps the default.
                    try { field.SetValue(settings, field.FieldType == typeof(bool) ? (object)(value == "1") : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture)); }
                    catch (FormatException) { }
                    catch (OverflowException) { }
                }
            }
            return settings;
        }

        // A failed write is dropped: the settings stay as they are in memory.
        public void Save()
        {
            var ini = IniFile.Create(FilePath);
            foreach (var field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.IsInitOnly) continue;
                object value = field.GetValue(this);
                ini.SetOrAdd(Section, field.Name, value is bool ? ((bool)value ? "1" : "0") : Escape(Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            foreach (var favourite in Favourites) ini.SetOrAdd(FavouritesSection, Escape(favourite), "1");
            foreach (var pair in passwords) ini.SetOrAdd(PasswordsSection, Escape(pair.Key), Escape(pair.Value));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                ini.Save();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // What the ini file would cut or change is kept as %XX, which Load undoes: '%', ';', '=',
        // line breaks, spaces at either end and characters beyond Latin-1.
        private static string Escape(string text)
        {
            return Regex.Replace(text, @"[%;=\r\n]|^\s|\s$|[\uD800-\uDBFF][\uDC00-\uDFFF]|[^\x00-\xFF]", m => Uri.EscapeDataString(m.Value));
        }

        public string GetServerPassword(string key)
        {
            string password;
            return passwords.TryGetValue(key, out password) ? password : "";
        }

        // An empty password forgets the server's.
        public void SetServerPassword(string key, string password)
        {
            if (string.IsNullOrEmpty(password)) passwords.Remove(key);
            else passwords[key] = password;
        }

        public bool HasServerPassword(string key) { return passwords.ContainsKey(key); }

        public void ForgetServerPassword(string key) { passwords.Remove(key); }
    }
}
