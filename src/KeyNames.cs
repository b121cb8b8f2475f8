/*
 * Maps WPF keys and mouse buttons to the game's key names, turns those names back into labels, and
 * lists the screen's display sizes and refresh rates. FromKey checks keypad Enter, then the Named
 * table, then the letter, F-key, digit and keypad-digit ranges. Display reads the same table
 * backwards, so a key added to Named is both produced and labelled. ScreenModes and RefreshRates
 * both work from the list Modes builds by asking user32 for each mode index until it reports no
 * more.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace JalsaNex
{
    /// <summary>
    /// The game's names for keys and mouse buttons, as config.qvm holds them in its GOInRemap
    /// calls: keyboard keys are "KEY_" and the DirectInput key name ("KEY_W", "KEY_LCONTROL",
    /// "KEY_NUMPADENTER"), mouse buttons "MOUSE_" and the button. Also the screen's display modes.
    /// </summary>
    public static class KeyNames
    {
        private const string KeyPrefix = "KEY_";
        private const string MousePrefix = "MOUSE_";

        // The keys the game reads that are not a letter, digit, F key or keypad digit, with the
        // label shown for each.
        private static readonly Dictionary<Key, string[]> Named = new Dictionary<Key, string[]>
        {
            { Key.Escape, new[] { "ESCAPE", "Esc" } }, { Key.OemMinus, new[] { "MINUS", "-" } },
            { Key.OemPlus, new[] { "EQUALS", "=" } }, { Key.Back, new[] { "BACK", "Backspace" } },
            { Key.Tab, new[] { "TAB", "Tab" } }, { Key.OemOpenBrackets, new[] { "LBRACKET", "[" } },
            { Key.OemCloseBrackets, new[] { "RBRACKET", "]" } }, { Key.Return, new[] { "RETURN", "Enter" } },
            { Key.LeftCtrl, new[] { "LCONTROL", "Left Ctrl" } }, { Key.OemSemicolon, new[] { "SEMICOLON", ";" } },
            { Key.OemQuotes, new[] { "APOSTROPHE", "'" } }, { Key.OemTilde, new[] { "GRAVE", "`" } },
            { Key.LeftShift, new[] { "LSHIFT", "Left Shift" } }, { Key.OemPipe, new[] { "BACKSLASH", "\\" } },
            { Key.OemComma, new[] { "COMMA", "," } }, { Key.OemPeriod, new[] { "PERIOD", "." } },
            { Key.OemQuestion, new[] { "SLASH", "/" } }, { Key.RightShift, new[] { "RSHIFT", "Right Shift" } },
            { Key.Multiply, new[] { "MULTIPLY", "Num *" } }, { Key.LeftAlt, new[] { "LMENU", "Left Alt" } },
            { Key.Space, new[] { "SPACE", "Space" } }, { Key.CapsLock, new[] { "CAPITAL", "Caps Lock" } },
            { Key.NumLock, new[] { "NUMLOCK", "Num Lock" } }, { Key.Scroll, new[] { "SCROLL", "Scroll Lock" } },
            { Key.Subtract, new[] { "SUBTRACT", "Num -" } }, { Key.Add, new[] { "ADD", "Num +" } },
            { Key.Decimal, new[] { "DECIMAL", "Num ." } }, { Key.RightCtrl, new[] { "RCONTROL", "Right Ctrl" } },
            { Key.Divide, new[] { "DIVIDE", "Num /" } }, { Key.RightAlt, new[] { "RMENU", "Right Alt" } },
            { Key.Pause, new[] { "PAUSE", "Pause" } }, { Key.Home, new[] { "HOME", "Home" } },
            { Key.Up, new[] { "UP", "Up" } }, { Key.PageUp, new[] { "PRIOR", "Page Up" } },
            { Key.Left, new[] { "LEFT", "Left" } }, { Key.Right, new[] { "RIGHT", "Right" } },
            { Key.End, new[] { "END", "End" } }, { Key.Down, new[] { "DOWN", "Down" } },
            { Key.PageDown, new[] { "NEXT", "Page Down" } }, { Key.Insert, new[] { "INSERT", "Insert" } },
            { Key.Delete, new[] { "DELETE", "Delete" } }
        };

        private const string NumpadEnter = "NUMPADENTER";

        // Null when the game has no such key. extended tells the keypad Enter from Return.
        public static string FromKey(Key key, bool extended)
        {
            string[] named;
            // Return is tested before the table because Named maps Key.Return to "RETURN"; with
            // extended set, the keypad Enter gives "KEY_NUMPADENTER" instead.
            if (key == Key.Return && extended) return KeyPrefix + NumpadEnter;
            if (Named.TryGetValue(key, out named)) return KeyPrefix + named[0];
            // && binds tighter than ||, so these are two separate ranges; the enum's own name is
            // used, so Key.W gives "KEY_W" and Key.F12 gives "KEY_F12".
            if (key >= Key.A && key <= Key.Z || key >= Key.F1 && key <= Key.F15) return KeyPrefix + key.ToString().ToUpperInvariant();
            // The enum offset is the digit: Key.D7 minus Key.D0 is 7, giving "KEY_7"; the
            // invariant culture keeps the digits ASCII.
            if (key >= Key.D0 && key <= Key.D9) return KeyPrefix + (key - Key.D0).ToString(CultureInfo.InvariantCulture);
            // Key.NumPad3 minus Key.NumPad0 gives "KEY_NUMPAD3".
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return KeyPrefix + "NUMPAD" + (key - Key.NumPad0).ToString(CultureInfo.InvariantCulture);
            return null;
        }

        public static string FromMouse(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left: return MousePrefix + "LEFT";
                case MouseButton.Right: return MousePrefix + "RIGHT";
                case MouseButton.Middle: return MousePrefix + "MIDDLE";
                case MouseButton.XButton1: return MousePrefix + "BUTTON4";
                // XButton2 is the only MouseButton value left at this point.
                default: return MousePrefix + "BUTTON5";
            }
        }

        // The label of a game key name: "KEY_LCONTROL" shows as "Left Ctrl", "MOUSE_LEFT" as
        // "Mouse left".
        public static string Display(string key)
        {
            // key must not be null. A name without "KEY_" goes through Words, so "MOUSE_BUTTON4"
            // shows as "Mouse button4".
            if (key.StartsWith(KeyPrefix))
            {
                string name = key.Substring(KeyPrefix.Length);
                if (name == NumpadEnter) return "Num Enter";
                // A linear search of the table by game name. A name not in the table falls
                // through, so letters, digits and F keys show bare, as "W" or "F5".
                foreach (var named in Named.Values) if (named[0] == name) return named[1];
                // Substring(6) drops "NUMPAD", so "NUMPAD7" shows as "Num 7".
                return name.StartsWith("NUMPAD") ? "Num " + name.Substring(6) : name;
            }
            return Words(key);
        }

        // The label of a GOInRemap action: "GOINPUT_MOVE_FORWARD" shows as "Move forward".
        public static string Action(string action)
        {
            string text = action;
            // Each prefix is tried on the already shortened text, so a name carrying both loses
            // both; "GOINPUT_MOVE_FORWARD" loses only "GOINPUT_".
            foreach (var prefix in new[] { "GOINPUT_", "INPUT_" })
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) text = text.Substring(prefix.Length);
            return Words(text);
        }

        private static string Words(string name)
        {
            string text = name.Replace('_', ' ').Trim().ToLowerInvariant();
            // "MOUSE_LEFT" becomes "mouse left" and then "Mouse left". A name that is empty after
            // trimming, such as "_", is returned unchanged.
            return text.Length == 0 ? name : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        // Every "WxH" the screen offers, smallest first.
        public static List<string> ScreenModes()
        {
            var sizes = new List<int[]>();
            // Modes that differ only in colour depth or frequency repeat a size, so only the first
            // mode of each width and height is kept.
            foreach (var mode in Modes())
                if (!sizes.Exists(s => s[0] == mode.dmPelsWidth && s[1] == mode.dmPelsHeight))
                    sizes.Add(new[] { (int)mode.dmPelsWidth, (int)mode.dmPelsHeight });
            // Sorting is by width, then height: 1280x720 comes before 1280x1024, which comes
            // before 1920x1080.
            sizes.Sort((a, b) => a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]));
            return sizes.ConvertAll(s => s[0].ToString(CultureInfo.InvariantCulture) + "x" + s[1].ToString(CultureInfo.InvariantCulture));
        }

        // Every refresh rate the screen offers, lowest first. Rates of 0 and 1 stand for the
        // hardware default and are left out.
        public static List<int> RefreshRates()
        {
            var rates = new List<int>();
            foreach (var mode in Modes())
                if (mode.dmDisplayFrequency > 1 && !rates.Contains((int)mode.dmDisplayFrequency)) rates.Add((int)mode.dmDisplayFrequency);
            rates.Sort();
            return rates;
        }

        private static List<DevMode> Modes()
        {
            var modes = new List<DevMode>();
            // dmSize must hold the struct's own size for the API to accept the buffer. It is set
            // once because each call refills the same struct.
            var mode = new DevMode { dmSize = (ushort)Marshal.SizeOf(typeof(DevMode)) };
            try
            {
                // DevMode is a struct, so Add stores a copy and the next call's refill does not
                // change entries already added. A null device name asks for the current display,
                // and the loop ends at the first index the call rejects.
                for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++) modes.Add(mode);
            }
            // Without the display API there are no modes to offer.
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return modes;
        }

        /// <summary>
        /// The W entry with a Unicode charset makes the 32-character name fields marshal as UTF-16,
        /// as DEVMODEW holds them.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

        // DEVMODEW with the display fields of its union.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public uint dmFields;
            public int dmPositionX, dmPositionY;
            public uint dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public ushort dmLogPixels;
            /// <summary>
            /// The field order and sizes follow DEVMODEW. Width, height and frequency are the
            /// fields read, so moving any field ahead of them shifts what they receive.
            /// </summary>
            public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }
    }
}
