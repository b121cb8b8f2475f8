using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace JalsaNex;

// The frame limit and refresh settings in IGI2Patch.ini. Before the game starts, an
// unlimited value is replaced with the monitor rate unless the player chose unlimited
// or the plugin carries the zoom fix.
public static class FrameLimit
{
    public const string File = "IGI2Patch.ini";
    public const string Section = "NewFPSLimiterPatch";
    public const string Key = "MaxRenderFPS";
    /// <summary>
    /// Values of MaxRenderFPS: 0 is unlimited and -1 follows the monitor rate.
    /// </summary>
    public const string MonitorRate = "-1";
    public const string Unlimited = "0";
    // Text found in the plugin when it has the zoom fix.
    private const string ZoomFixMarker = "scope/binocular zoom 60 native steps";

    public const string RefreshSection = "RefreshRatePatch";
    public const string RefreshKey = "FullScreenRefreshRate";
    public const string VSyncKey = "FullscreenVSyncMode";

    /// <summary>
    /// A plugin that is missing or cannot be read counts as having no zoom fix.
    /// </summary>
    public static bool ZoomFixed(string game)
    {
        try
        {
            string plugin = Path.Combine(game, @"plugins\igi2_unified.dll");
            if (!System.IO.File.Exists(plugin))
                return false;
            byte[] data = System.IO.File.ReadAllBytes(plugin);
            byte[] marker = System.Text.Encoding.ASCII.GetBytes(ZoomFixMarker);
            // A plain byte search. The bound keeps every read inside the file, and a file shorter
            // than the marker never matches.
            for (int i = 0; i + marker.Length <= data.Length; i++)
            {
                int k = 0;
                while (k < marker.Length && data[i + k] == marker[k])
                    k++;
                if (k == marker.Length)
                    return true;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return false;
    }

    // Returns a note of what was changed, else null. A stored refresh rate the screen
    // does not offer is reset, the limit takes that rate unless it is to stay unlimited,
    // and v-sync is turned off. V-sync is also turned off when the limit is unlimited
    // (chosen, or held by the zoom fix) or above the screen's highest rate.
    public static string PrepareRefresh(string game, IList<int> screenRates, bool unlimitedChosen)
    {
        string path = Path.Combine(game, File);
        try
        {
            if (screenRates == null || screenRates.Count == 0 || !System.IO.File.Exists(path))
                return null;
            var ini = IniFile.Load(path);
            string stored = ini.Get(RefreshSection, RefreshKey);
            int rate;
            // Only a positive rate that the screen lacks is reset. With screen rates 60 and 75 and
            // a stored 144, the refresh becomes 0, the limit 144, and v-sync is turned off.
            if (stored != null && Int32.TryParse(stored.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rate) && rate > 0 && !screenRates.Contains(rate))
            {
                ini.Set(RefreshSection, RefreshKey, "0");
                string cap = ini.Get(Section, Key);
                var capped = cap != null && cap.Trim() == Unlimited && ZoomFixed(game);
                // The limit takes the stored rate unless it is to stay unlimited.
                if (!unlimitedChosen && !capped)
                    ini.Set(Section, Key, rate.ToString(CultureInfo.InvariantCulture));
                // The file is saved even when v-sync was already off, since the refresh rate has
                // changed.
                SetVSyncOff(ini);
                ini.Save();
                // The note names the limit as it now stands.
                return (!unlimitedChosen && !capped ? rate.ToString(CultureInfo.InvariantCulture) : "unlimited") + " FPS, v-sync off: the screen has no " + rate.ToString(CultureInfo.InvariantCulture) + " Hz";
            }
            string limit = ini.Get(Section, Key);
            int lim;
            int high = 0;
            // The highest screen rate. With rates 60 and 144, a limit of 200 turns v-sync off.
            foreach (int r in screenRates)
                high = Math.Max(high, r);
            if (limit != null && Int32.TryParse(limit.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lim))
            {
                var starting = lim == 0 && (unlimitedChosen || ZoomFixed(game));
                if (starting || lim > high)
                {
                    // Nothing is written when v-sync was already off or is missing.
                    if (SetVSyncOff(ini))
                    {
                        ini.Save();
                        return starting ? "unlimited FPS, v-sync off" : lim.ToString(CultureInfo.InvariantCulture) + " FPS, v-sync off";
                    }
                }
            }
            return null;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    // True when v-sync was on and has been set off.
    private static bool SetVSyncOff(IniFile ini)
    {
        string value = ini.Get(RefreshSection, VSyncKey);
        // A missing key is not added; Set is only tried when a value other than 0 is there.
        return value != null && value.Trim() != "0" && ini.Set(RefreshSection, VSyncKey, "0");
    }

    // Returns true when it changed the file.
    public static bool Prepare(string game, bool unlimitedChosen)
    {
        // Nothing to do when the player chose unlimited or the zoom fix is present.
        if (unlimitedChosen || ZoomFixed(game))
            return false;
        string path = Path.Combine(game, File);
        try
        {
            if (!System.IO.File.Exists(path))
                return false;
            var ini = IniFile.Load(path);
            string value = ini.Get(Section, Key);
            // Only exactly 0 is replaced; a set limit or -1 is left alone.
            if (value == null || value.Trim() != Unlimited)
                return false;
            if (!ini.Set(Section, Key, MonitorRate))
                return false;
            ini.Save();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
