using System.Windows;
using System.Windows.Media;

namespace JalsaNex
{
    // One clan in the Clans tab's list.
    public sealed class ClanRow
    {
        public ClanInfo Clan { get; set; }
        public string Tag { get; set; }
        public string TagText { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string MembersTip { get; set; }
        public Brush Logo { get; set; }
        public string Discord { get; set; }
        public Visibility DiscordVisibility { get; set; }
    }

    // One member on the own clan's card; the Tags carry "action|member" for its buttons.
    public sealed class MemberRow
    {
        public string Name { get; set; }
        public string TagText { get; set; }
        public string Bare { get; set; }
        public string Note { get; set; }
        public Visibility ActionsVisibility { get; set; }
        public string RankTag { get; set; }
        public string RankTip { get; set; }
        public double RankOpacity { get; set; }
        public string LeadTag { get; set; }
        public string RemoveTag { get; set; }
    }
}
