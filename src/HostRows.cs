/*
 * Plain display rows that HostView rebuilds from each admin panel state and binds to the player,
 * line and rotation lists. Every value arrives already formatted, including brushes and Visibility
 * values, so the templates bind to them directly.
 */
using System.Windows;
using System.Windows.Media;

namespace JalsaNex
{
    /// <summary>
    /// One player as shown. Id is the panel's player id, sent with the mute, kick and ban commands;
    /// HwFull is sent only with the global ban.
    /// </summary>
    public sealed class HostPlayerRow
    {
        public int Id { get; set; }
        public string Team { get; set; }
        public string Name { get; set; }
        public string Score { get; set; }
        public string Money { get; set; }
        public string Ping { get; set; }
        public Brush PingBrush { get; set; }
        public bool Muted { get; set; }
        public Visibility MutedVisibility { get; set; }
        public string MuteGlyph { get; set; }
        public string MuteTip { get; set; }
        public string Address { get; set; }
        public string HwLabel { get; set; }
        public string HwTip { get; set; }
        public Visibility HwVisibility { get; set; }
        public Visibility BanHwVisibility { get; set; }
        public string HwFull { get; set; }
        public Visibility GlobalBanVisibility { get; set; }
    }

    /// <summary>
    /// One console or chat line; Who is empty for console lines.
    /// </summary>
    public sealed class HostLineRow
    {
        public string Who { get; set; }
        public string Text { get; set; }
        public Brush Fore { get; set; }
    }

    /// <summary>
    /// One rotation entry; PlayVisibility hides the play button on the map currently running.
    /// </summary>
    public sealed class HostMapRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public Visibility PlayVisibility { get; set; }
        public Brush Fore { get; set; }
    }

}
