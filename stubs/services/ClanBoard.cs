// Stand-in for the clan board: keeps clans in memory and applies the rules the launcher's Clans
// tab states. GET lists the clans; a POST {"action", "key", "body"} runs one action for the
// member the key belongs to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class ClanBoard : HttpService
    {
        public sealed class Clan
        {
            public string Id, Tag, Name, Discord = "", Logo = "", Leader, Invite, Verify;
            // In the order they joined.
            public List<string> Members = new List<string>();
            public List<string> Moderators = new List<string>();
            public List<string> Servers = new List<string>();
        }

        private sealed class Refusal : Exception
        {
            public readonly bool NotMember;
            public Refusal(string message, bool notMember = false) : base(message) { NotMember = notMember; }
        }

        public readonly List<Clan> Clans = new List<Clan>();
        // Membership key -> clan id and member name.
        private readonly Dictionary<string, string[]> keys = new Dictionary<string, string[]>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        private readonly Random random = new Random();

        public ClanBoard(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            if (context.Request.HttpMethod == "GET")
            {
                Send(context, 200, new Dictionary<string, object> { { "clans", Clans.Select(Describe).ToList() } });
                return;
            }
            try
            {
                var request = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(body));
                var arguments = request["body"] as Dictionary<string, object> ?? new Dictionary<string, object>();
                Send(context, 200, Act((string)request["action"], request["key"] as string, arguments));
            }
            catch (Refusal refusal)
            {
                Send(context, refusal.NotMember ? 403 : 400, new Dictionary<string, object> { { "error", refusal.Message }, { "notMember", refusal.NotMember } });
            }
        }

        private Dictionary<string, object> Act(string action, string key, Dictionary<string, object> body)
        {
            if (action == "create") return Create(Text(body, "tag"), Text(body, "name"), Text(body, "discord"), Text(body, "player"), Text(body, "logo"));
            if (action == "join") return Join(Text(body, "invite"), Text(body, "player"));
            string[] member;
            if (key == null || !keys.TryGetValue(key, out member)) throw new Refusal("That key belongs to no clan member.", true);
            var clan = Clans.First(c => c.Id == member[0]);
            string me = member[1];
            bool leader = clan.Leader == me, moderator = leader || clan.Moderators.Contains(me);
            string target = Text(body, "member");
            switch (action)
            {
                case "leave":
                    Remove(clan, me);
                    return new Dictionary<string, object>();
                case "rename":
                    string player = Text(body, "player");
                    if (player.Length == 0 || clan.Members.Contains(player)) throw new Refusal("That name is empty or taken in the clan.");
                    Rename(clan, me, player);
                    me = player;
                    break;
                case "edit":
                    Need(moderator);
                    if (body.ContainsKey("newInvite")) clan.Invite = NewInvite(clan.Tag);
                    if (body.ContainsKey("logo")) clan.Logo = Text(body, "logo");
                    if (body.ContainsKey("discord")) clan.Discord = Text(body, "discord");
                    break;
                case "server":
                    Need(moderator);
                    string address = Text(body, "address");
                    if (body.ContainsKey("remove")) clan.Servers.Remove(address);
                    else if (!clan.Servers.Contains(address)) clan.Servers.Add(address);
                    break;
                case "kick":
                    Need(moderator && clan.Members.Contains(target) && target != clan.Leader && target != me);
                    Remove(clan, target);
                    break;
                case "rank":
                    Need(leader && clan.Members.Contains(target) && target != me);
                    clan.Moderators.Remove(target);
                    if (true.Equals(body["moderator"])) clan.Moderators.Add(target);
                    break;
                case "lead":
                    Need(leader && clan.Members.Contains(target) && target != me);
                    clan.Moderators.Remove(target);
                    clan.Moderators.Add(me);
                    clan.Leader = target;
                    break;
                default:
                    throw new Refusal("Unknown action " + action + ".");
            }
            return Mine(clan, me, null);
        }

        private Dictionary<string, object> Create(string tag, string name, string discord, string player, string logo)
        {
            if (!Regex.IsMatch(tag, "^[A-Za-z0-9]{2,4}$")) throw new Refusal("A clan tag is 2 to 4 letters or digits.");
            if (Clans.Any(c => c.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))) throw new Refusal("The tag " + tag + " is taken.");
            if (name.Length < 3 || player.Length == 0) throw new Refusal("A clan needs a name of 3 characters and a player.");
            var clan = new Clan { Id = Guid.NewGuid().ToString("N"), Tag = tag, Name = name, Discord = discord, Logo = logo, Leader = player, Invite = NewInvite(tag), Verify = "jnx" + random.Next(100000, 999999) };
            clan.Members.Add(player);
            Clans.Add(clan);
            return Mine(clan, player, NewKey(clan, player));
        }

        private Dictionary<string, object> Join(string invite, string player)
        {
            var clan = Clans.FirstOrDefault(c => c.Invite == invite);
            if (clan == null) throw new Refusal("That invite code is not valid.");
            if (player.Length == 0 || clan.Members.Contains(player)) throw new Refusal("That name is empty or taken in the clan.");
            clan.Members.Add(player);
            return Mine(clan, player, NewKey(clan, player));
        }

        // The last member leaving deletes the clan; a leader leaving hands over to the earliest member.
        private void Remove(Clan clan, string member)
        {
            clan.Members.Remove(member);
            clan.Moderators.Remove(member);
            foreach (var key in keys.Where(k => k.Value[0] == clan.Id && k.Value[1] == member).Select(k => k.Key).ToList()) keys.Remove(key);
            if (clan.Members.Count == 0) Clans.Remove(clan);
            else if (clan.Leader == member)
            {
                clan.Leader = clan.Members[0];
                clan.Moderators.Remove(clan.Leader);
            }
        }

        private void Rename(Clan clan, string from, string to)
        {
            clan.Members[clan.Members.IndexOf(from)] = to;
            if (clan.Moderators.Remove(from)) clan.Moderators.Add(to);
            if (clan.Leader == from) clan.Leader = to;
            foreach (var value in keys.Values) if (value[0] == clan.Id && value[1] == from) value[1] = to;
        }

        private static void Need(bool allowed)
        {
            if (!allowed) throw new Refusal("Only the clan's leader or a moderator can do that.");
        }

        private string NewKey(Clan clan, string member)
        {
            string key = Guid.NewGuid().ToString("N");
            keys[key] = new[] { clan.Id, member };
            return key;
        }

        private string NewInvite(string tag) { return tag + "-" + random.Next(100000, 999999); }

        private Dictionary<string, object> Mine(Clan clan, string me, string key)
        {
            var answer = new Dictionary<string, object>
            {
                { "clan", Describe(clan) }, { "leader", clan.Leader == me }, { "moderator", clan.Moderators.Contains(me) },
                { "name", me }, { "invite", clan.Invite }, { "verify", clan.Verify }
            };
            if (key != null) answer["key"] = key;
            return answer;
        }

        private static Dictionary<string, object> Describe(Clan clan)
        {
            return new Dictionary<string, object>
            {
                { "id", clan.Id }, { "tag", clan.Tag }, { "name", clan.Name }, { "discord", clan.Discord }, { "logo", clan.Logo },
                { "leader", clan.Leader }, { "members", clan.Members }, { "moderators", clan.Moderators }, { "servers", clan.Servers }
            };
        }

        private static string Text(Dictionary<string, object> body, string name)
        {
            object value;
            return body.TryGetValue(name, out value) && value != null ? Convert.ToString(value).Trim() : "";
        }

        private void Send(HttpListenerContext context, int status, object answer)
        {
            Answer(context, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(answer)));
        }
    }
}
