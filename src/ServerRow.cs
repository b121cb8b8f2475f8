using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace JalsaNex
{
    // One row of the server list. PlayerNames is the whole roster for the list's tooltip,
    // FillWidth the share of players a server has, and Ping+PingBrush the ping and its colour.
    // StarVisibility and LockVisibility switch favourite and locked on and off.
    // Art is the server's preview picture, and Flag its country flag. Both can be set later.
    public sealed class ServerRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed(string name)
        {
            // Only Art, Flag and Country raise this. The other properties have to be set before
            // the row is shown, or their changes will not appear.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private Brush art, flag;
        private string country = "";

        /// <summary>
        /// The setter raises a change even when the value is the same, so setting it again redraws
        /// the picture.
        /// </summary>
        public Brush Art { get { return art; } set { art = value; Changed("Art"); } }
        /// <summary>
        /// FlagVisibility depends on flag, so it is announced together with it.
        /// </summary>
        public Brush Flag { get { return flag; } set { flag = value; Changed("Flag"); Changed("FlagVisibility"); } }
        /// <summary>
        /// With no flag the slot collapses instead of leaving an empty gap.
        /// </summary>
        public Visibility FlagVisibility { get { return flag == null ? Visibility.Collapsed : Visibility.Visible; } }

        public string Country { get { return country; } set { country = value; Changed("Country"); } }

        // The server's rules, kept whole for the details pane.
        public ServerInfo Info { get; set; }

        public string Name { get; set; }
        public string Sub { get; set; }
        public string Version { get; set; }
        public Brush VersionFore { get; set; }
        public Visibility VersionVisibility { get; set; }

        public string Players { get; set; }
        public string PlayerNames { get; set; }
        public double FillWidth { get; set; }

        public string Ping { get; set; }
        public Brush PingBrush { get; set; }

        public Visibility StarVisibility { get; set; }
        public Visibility LockVisibility { get; set; }
        public double Opacity { get; set; }

        // The clan the server names: its logo beside the name, and its tag on the row.
        public Brush ClanLogo { get; set; }
        public Visibility ClanLogoVisibility { get; set; }
        public string ClanTag { get; set; }
        public Visibility ClanTagVisibility { get; set; }
        public string ClanTip { get; set; }
    }

    /// <summary>
    /// A plain holder with no change notification, so its values must be final before it is bound.
    /// </summary>
    public sealed class PlayerRow
    {
        public string Name { get; set; }
        public string Team { get; set; }
        public string Score { get; set; }
        public string Ping { get; set; }
        public Brush PingBrush { get; set; }
    }

    /// <summary>
    /// A name and value pair with no change notification.
    /// </summary>
    public sealed class RuleRow
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
