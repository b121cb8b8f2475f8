using System.IO;

namespace JalsaNex
{
    // The FreeCam section of igi2_unified.ini: free camera and teleport.
    // It counts as on only when both lines are 1 (0=Disabled 1=Enabled).
    public sealed class FreeCamOption
    {
        public const string Ini = @"plugins\igi2_unified.ini";

        public static bool IsOn(string game)
        {
            string path = Path.Combine(game, Ini);
            if (!File.Exists(path)) return false;
            IniFile ini = IniFile.Load(path);
            // Any value other than exactly "1", including a missing key, counts as off.
            return ini.Get("FreeCam", "Enabled") == "1" && ini.Get("FreeCam", "Teleport") == "1";
        }

        public static void Set(string game, bool on)
        {
            IniFile ini = IniFile.Load(Path.Combine(game, Ini));
            // Both keys always get the same value, so IsOn reads back what Set wrote.
            ini.SetOrAdd("FreeCam", "Enabled", on ? "1" : "0");
            ini.SetOrAdd("FreeCam", "Teleport", on ? "1" : "0");
            ini.Save();
        }
    }
}
