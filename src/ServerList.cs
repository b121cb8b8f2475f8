using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace JalsaNex
{
	public sealed class ServerInfo
	{
		// Where the server answers. Its port, which is not the port the game plays on.
		public IPEndPoint QueryAddress;

		// Where to connect. The address the query arrived from, with the port the
		// server says it plays on.
		public IPEndPoint JoinAddress;

		// What the registry lists the server by. Kept apart from JoinAddress because
		// they can differ, and only one of them is the port a player can play on.
		public IPEndPoint ListedAddress;

		public int Ping;
		public bool Offline;

		public string Name = "";
		public string Map = "";
		public string Mode = "";
		public string Version = "";
		public int NumPlayers;
		public int MaxPlayers;
		public bool Password;

		public readonly Dictionary<string, string> Rules = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
		public readonly List<PlayerInfo> Players = new List<PlayerInfo>();

		public string Rule(string key)
		{
			string value;
			return Rules.TryGetValue(key, out value) ? value : "";
		}

		// Teams come named; fall back to the number rather than leaving a cell blank,
		// because a blank and a glitch look the same.
		public string TeamName(int team)
		{
			var named = Rule("team_t" + team);
			// A team of -1, the fallback when none was parsed, shows as blank.
			return named.Length > 0 ? named : (team < 0 ? "" : team.ToString(CultureInfo.InvariantCulture));
		}

		// The player column is not wide enough for every name a busy server reports.
		// Show the first ones and say how many more there are.
		public string PlayerNames(int max)
		{
			// Returns null, not "", when there are no players.
			if (Players.Count == 0) return null;

			var shown = new List<string>();
			foreach (var player in Players)
			{
				if (shown.Count == max) break;
				shown.Add(player.Name);
			}
			var text = string.Join(", ", shown.ToArray());

			// With max 3 and five players: "a, b, c and 2 more".
			return Players.Count > shown.Count ? text + " and " + (Players.Count - shown.Count) + " more" : text;
		}

		public static ServerInfo NoAnswer(IPEndPoint address)
		{
			// Ping int.MaxValue puts a server that gave no answer after every answering one when
			// ordered by ping.
			return new ServerInfo { QueryAddress = address, JoinAddress = address, Offline = true, Ping = int.MaxValue, Name = address.ToString(), Mode = "no answer" };
		}

		// The status frame reports players as player_0, player_1. Assembling them by
		// hand keeps their scores paired with the right name, which three separate
		// lists would not.
		public static ServerInfo FromStatus(IPEndPoint from, List<KeyValuePair<string, string>> pairs, int ping)
		{
			var info = new ServerInfo();
			var players = new SortedDictionary<int, PlayerInfo>();

			foreach (var pair in pairs)
			{
				int index;
				var key = SplitPlayerKey(pair.Key, out index);

				if (key == null)
				{
					// When a key repeats, the first value is kept.
					if (!info.Rules.ContainsKey(pair.Key)) info.Rules.Add(pair.Key, pair.Value);
					continue;
				}

				PlayerInfo player;
				if (!players.TryGetValue(index, out player))
				{
					// A server naming a million players would otherwise
					// allocate until the launcher died.
					if (players.Count >= 256) continue;
					player = new PlayerInfo();
					players.Add(index, player);
				}

				switch (key)
				{
					case "player": player.Name = pair.Value; break;
					case "team": player.Team = Number(pair.Value, -1); break;
					case "frags": player.Frags = Number(pair.Value, 0); break;
					case "deaths": player.Deaths = Number(pair.Value, 0); break;
					case "ping": player.Ping = Number(pair.Value, 0); break;
				}
			}

			// Null means the reply is not from a server of this game, or has no name.
			if (info.Rule("gamename") != "projectigi2r" || info.Rule("hostname").Length == 0)
				return null;

			info.QueryAddress = from;

			var port = Number(info.Rule("hostport"), 0);
			// A hostport that is missing or outside 1 to 65535 falls back to the port the reply
			// came from.
			info.JoinAddress = new IPEndPoint(from.Address, port > 0 && port <= 65535 ? port : from.Port);

			info.Ping = ping;
			info.Name = info.Rule("hostname").Trim();
			info.Map = info.Rule("mapname");
			info.Mode = info.Rule("gametype");
			info.Version = info.Rule("gamever");
			info.NumPlayers = Number(info.Rule("numplayers"), 0);
			info.MaxPlayers = Number(info.Rule("maxplayers"), 0);
			info.Password = info.Rule("password") == "1";

			foreach (var player in players.Values)
			{
				// Indexes that never got a player_N name, for example only frags_3, are dropped.
				if (player.Name.Length > 0) info.Players.Add(player);
			}

			// Most frags first; on equal frags, fewer deaths first.
			info.Players.Sort(delegate(PlayerInfo a, PlayerInfo b) { return a.Frags != b.Frags ? b.Frags.CompareTo(a.Frags) : a.Deaths.CompareTo(b.Deaths); });

			return info;
		}

		// Returns the field when the key is a player key, and sets index to the player
		// it applies to ("player_0" is the name of player 0).
		static string SplitPlayerKey(string key, out int index)
		{
			index = -1;
			var underscore = key.LastIndexOf('_');
			// No underscore, or one in first place, means this is not a player key. Splitting at
			// the last underscore keeps any earlier ones in the field.
			if (underscore <= 0) return null;

			var field = key.Substring(0, underscore).ToLowerInvariant();
			if (field != "player" && field != "team" && field != "frags" && field != "deaths" && field != "ping")
				return null;

			// NumberStyles.None accepts digits only, so "player_-1" and "player_ 1" count as plain
			// rules.
			return int.TryParse(key.Substring(underscore + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index) ? field : null;
		}

		static int Number(string text, int fallback)
		{
			int n;
			// A sign and surrounding white space are allowed. Anything unparsable or too large
			// gives the fallback.
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
		}
	}

	public sealed class PlayerInfo
	{
		public string Name = "";
		public int Frags;
		public int Deaths;
		public int Ping;
		public int Team = -1;
	}
}
