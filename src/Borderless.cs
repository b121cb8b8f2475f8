using System;
using System.IO;

namespace JalsaNex
{
    // The game's patch turns borderless windowing on and off from an ini of its own next to the
    // game. Where that ini or its key is missing, there is nothing to act on.
    public static class Borderless
    {
        public const string File = "IGI2Patch.ini";
        public const string ModuleSection = "Modules";
        public const string ModuleKey = "BorderlessPatch";
        public const string ScalingSection = "BorderlessPatch";
        public const string ScalingKey = "WindowScalingMode";

        public static bool Supported(string game) { return Value(game, ModuleSection, ModuleKey) != null; }

        public static bool IsOn(string game)
        {
            var value = Value(game, ModuleSection, ModuleKey);
            // Only "1" counts as on. Any other value, "true" included, is off.
            return value != null && value.Trim() == "1";
        }

        public static bool SetModule(string game, bool on)
        {
            // Only a key that already exists is written, so the file is never created here and the
            // key is never added to it.
            if (!Supported(game)) return false;
            try
            {
                var ini = IniFile.Load(Path.Combine(game, File));
                ini.SetOrAdd(ModuleSection, ModuleKey, on ? "1" : "0");
                ini.Save();
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string Value(string game, string section, string key)
        {
            if (string.IsNullOrEmpty(game)) return null;
            var path = Path.Combine(game, File);
            // File is the constant name in this class, so the type needs its full name.
            if (!System.IO.File.Exists(path)) return null;
            try { return IniFile.Load(path).Get(section, key); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
