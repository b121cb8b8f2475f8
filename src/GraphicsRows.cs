namespace JalsaNex;

using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// A list row whose picture arrives after it, and which says so when it does.
///
/// Missions and servers in one base class, so a list can set a row's
/// picture without knowing which kind it holds.
/// </summary>
public abstract class PictureRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private Brush art;

    /// <summary>The fetched artwork, or null until it arrives.</summary>
    public Brush Art
    {
        get => art;
        // Raises PropertyChanged on every set, even to the same brush. This is the only property
        // that notifies, so the others must be set before the row is shown.
        set
        {
            art = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Art)));
        }
    }
}

public sealed class MissionRow : PictureRow
{
    public MissionInfo Mission { get; set; }
    public int Index { get; set; }
    public string Number { get; set; }
    public string Name { get; set; }

    public Visibility LastVisibility { get; set; }

    /// <summary>
    /// Index 3 and Name "Bridge" give "3. Bridge".
    /// </summary>
    public override string ToString() => Index + ". " + Name;
}

public sealed class HomeServerRow : PictureRow
{
    public ServerInfo Info { get; set; }
    public string MapKey { get; set; }
    public string Name { get; set; }
    public string Sub { get; set; }
    public string Players { get; set; }
    public string Tip { get; set; }

    /// <summary>The answer time in milliseconds.</summary>
    public string Ping { get; set; }

    public Brush PingBrush { get; set; }
}
