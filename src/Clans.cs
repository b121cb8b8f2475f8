using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaNex
{
    public sealed class ClanInfo
    {
        public string Id = "";
        public string Tag = "";
        public string Name = "";
        public string Discord = "";
        public string Logo = "";
        public string Leader = "";
        public List<string> Members = new List<string>();
        public List<string> Moderators = new List<string>();
        public List<string> Servers = new List<string>();
    }

    // What the board tells about the clan the player sits in, and whether they can change it.
    public sealed class MyClan
    {
        public ClanInfo Clan;
        public bool Leader;
        public bool Moderator;
        public string Name = "";
        public string Invite = "";
        public string Verify = "";
    }

    // Remembers which clan members have already been seen, so an arrival is told about once
    // rather than on every tick.
    public sealed class ClanArrivals
    {
        private bool primed;

        /// <summary>
        /// After a reset, the next Update only primes again, and every quiet period is forgotten.
        /// </summary>
        public void Reset() { present.Clear(); announced.Clear(); primed = false; }

        // The first snapshot only primes the list, so players who were already there when it
        // started are not announced.
        public List<string> Update(ClanInfo clan, IEnumerable<string> players, DateTime now)
        {
            var lines = new List<string>();
            // Empty names are dropped. Names compare by case, so "Abc" and "abc" are two players.
            var seen = new HashSet<string>(players.Where(delegate(string p) { return !string.IsNullOrEmpty(p); }), StringComparer.Ordinal);
            if (primed)
            {
                foreach (var player in seen)
                {
                    // Only players who were not in the previous snapshot can be announced.
                    if (present.Contains(player)) continue;
                    var line = Clans.ArrivalText(clan, player);
                    if (line == null) continue;
                    DateTime last;
                    // Someone announced at minute 0 who leaves and returns at minute 5 stays
                    // silent. Returning at minute 11 is announced again.
                    if (announced.TryGetValue(player, out last) && now - last < Quiet) continue;
                    announced[player] = now;
                    lines.Add(line);
                }
            }
            primed = true;
            // The present list is replaced, not merged, so a player who left counts as new on
            // return. Non-members enter it too but never reach announced.
            present.Clear();
            present.UnionWith(seen);
            return lines;
        }

        // Ten minutes of silence about somebody who came back.
        private static readonly TimeSpan Quiet = TimeSpan.FromMinutes(10);
        private readonly HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> announced = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    }

    public sealed class ClanException : Exception
    {
        public readonly bool NotMember;
        public ClanException(string message, bool notMember) : base(message) { NotMember = notMember; }
    }
}
