/*
 * Keeps the player's place on an HTTP and JSON clan board, and remembers it between runs. The
 * constructor restores the membership key and own clan from the kept file. Refresh fetches the
 * list on a pool thread, then on the UI thread through onUi replaces List and checks Mine against
 * it. Run posts one action with the stored key and hands the answer to a callback. A membership
 * answer passed to Use becomes Mine, is merged into List and is written back; Refresh, Use and
 * Forget raise Changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media;

namespace JalsaNex
{
    /// <summary>
    /// The clan board: the list of clans (GET on its address) and one POST for each action, a
    /// JSON body {"action", "key", "body"} answered by a JSON object. A refusal answers with an
    /// error status and {"error": text, "notMember": bool}. The membership key and the last known
    /// own clan are kept in %LOCALAPPDATA%\JalsaNex\clan.json.
    /// </summary>
    internal sealed class ClanDirectory
    {
        public const string DefaultUrl = "https://clans.jalsanex.example/clans/";
        // Written into the game folder for the game and its dedicated server.
        public const string GameFile = "JalsaNexClan.ini";

        private readonly Settings settings;
        /// <summary>
        /// Runs a delegate on the UI thread; Refresh and Run pass every result through it, so List,
        /// Loaded, Error and the callbacks are set on that thread.
        /// </summary>
        private readonly Action<Action> onUi;
        // Logo brushes by their base64 text; held as objects so this class loads without WPF.
        private readonly Dictionary<string, object> logos = new Dictionary<string, object>();
        /// <summary>
        /// The membership key sent in every Run body: restored from the kept file, replaced only by
        /// a non-null key given to Use, and cleared by Forget.
        /// </summary>
        private string key;

        public event Action Changed;
        public List<ClanInfo> List { get; private set; }
        public bool Loaded { get; private set; }
        public string Error { get; private set; }
        public MyClan Mine { get; private set; }
        public string Tag { get { return Mine == null ? null : Mine.Clan.Tag; } }

        public ClanDirectory(Launcher launcher) : this(launcher.Settings, launcher.OnUi) { }

        internal ClanDirectory(Settings settings, Action<Action> onUi)
        {
            this.settings = settings;
            this.onUi = onUi;
            List = new List<ClanInfo>();
            // Any failure while restoring starts with no key and no clan: no file, unreadable
            // JSON, a top level that is not an object, a missing "key" or "mine", or a kept answer
            // that ToMine cannot read.
            try
            {
                var kept = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(KeptFile)) as Dictionary<string, object>;
                key = kept["key"] as string;
                Mine = ToMine(kept["mine"] as Dictionary<string, object>);
            }
            catch (Exception) { key = null; Mine = null; }
        }

        private static string KeptFile { get { return Path.Combine(Reports.DataFolder, "clan.json"); } }

        private string Url
        {
            get { return settings.ClanUrl.Trim().Length > 0 ? settings.ClanUrl.Trim() : DefaultUrl; }
        }

        // In the background; Changed follows on the UI thread, also when it failed.
        public void Refresh()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ClanInfo> list = null;
                // The raw entries are kept beside the parsed list because Renew rebuilds the kept
                // answer from them.
                List<Dictionary<string, object>> listed = null;
                string error = null;
                try
                {
                    var answer = Parse(Request(null));
                    listed = ((IEnumerable)answer["clans"]).Cast<Dictionary<string, object>>().ToList();
                    list = listed.Select(ToClan).ToList();
                }
                catch (Exception ex) when (ex is WebException || ex is IOException || ex is ClanException || ex is ArgumentException || ex is InvalidOperationException || ex is InvalidCastException || ex is KeyNotFoundException)
                {
                    error = ex.Message;
                }
                onUi(delegate
                {
                    Loaded = true;
                    Error = error;
                    // A failed refresh leaves List as it was instead of emptying it.
                    if (list != null) List = list;
                    // Mine is only checked against a list that actually arrived, so a network
                    // failure never forgets the player's clan.
                    if (list != null && Mine != null) Renew(listed);
                    RaiseChanged();
                });
            });
        }

        public Brush Logo(ClanInfo clan)
        {
            if (clan == null || clan.Logo.Length == 0) return null;
            object brush;
            // Brushes are cached by the base64 text, so clans sharing a logo share one brush; a
            // picture that gives null is cached as null and not decoded again.
            if (!logos.TryGetValue(clan.Logo, out brush))
            {
                var picture = Clans.Picture(Convert.FromBase64String(clan.Logo));
                brush = picture == null ? null : new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
                if (brush != null) ((Brush)brush).Freeze();
                logos[clan.Logo] = brush;
            }
            return (Brush)brush;
        }

        // The clan that lists this server among its own.
        public ClanInfo ClanOf(ServerInfo server)
        {
            // Clans are tried in List order, so when two clans list the same server the first
            // wins; an address that Game.ParseAddress cannot read matches nothing.
            return List.FirstOrDefault(clan => clan.Servers.Any(address =>
            {
                var endpoint = Game.ParseAddress(address);
                return endpoint != null && (endpoint.Equals(server.JoinAddress) || endpoint.Equals(server.ListedAddress));
            }));
        }

        // Takes the board's answer about the player's own clan; a null key keeps the one kept.
        public void Use(Dictionary<string, object> answer, string key)
        {
            MyClan mine;
            // Only shape errors in the answer become a refusal, with false as its second argument.
            // The answer is read before anything changes, so a bad answer leaves key, Mine and
            // List untouched.
            try { mine = ToMine(answer); }
            catch (Exception ex) when (ex is InvalidCastException || ex is KeyNotFoundException || ex is NullReferenceException)
            {
                throw new ClanException("The clan board gave an answer the launcher does not understand.", false);
            }
            if (key != null) this.key = key;
            Mine = mine;
            // Matched by Id, so a clan whose tag or name changed replaces its old entry; a clan
            // the list lacks is appended.
            int at = List.FindIndex(clan => clan.Id == mine.Clan.Id);
            if (at >= 0) List[at] = mine.Clan;
            else List.Add(mine.Clan);
            // The raw answer is kept rather than MyClan, so the constructor can read it back
            // through ToMine.
            Keep(answer);
            RaiseChanged();
        }

        // The own clan as the refreshed list gives it, with the player's rank in it; a clan no
        // longer listed, or no longer holding the player, is forgotten.
        private void Renew(List<Dictionary<string, object>> listed)
        {
            // Membership is an exact, case-sensitive match of Mine.Name in the entry's "members";
            // a player renamed or removed there loses the clan here.
            var clan = listed.FirstOrDefault(c => Text(c, "id") == Mine.Clan.Id);
            if (clan == null || !Texts(clan, "members").Contains(Mine.Name))
            {
                Forget();
                return;
            }
            // Leader and Moderator are recomputed from the entry, so leader "P1" with Mine.Name
            // "P1" gives Leader true; Invite and Verify carry over from the current Mine.
            var answer = new Dictionary<string, object>
            {
                { "clan", clan }, { "leader", Text(clan, "leader") == Mine.Name }, { "moderator", Texts(clan, "moderators").Contains(Mine.Name) },
                { "name", Mine.Name }, { "invite", Mine.Invite }, { "verify", Mine.Verify }
            };
            Mine = ToMine(answer);
            Keep(answer);
        }

        public void Forget()
        {
            key = null;
            Mine = null;
            // A missing file is not an error for File.Delete, and any other failure is ignored;
            // key and Mine are already cleared.
            try { File.Delete(KeptFile); } catch (Exception) { }
            RaiseChanged();
        }

        // One action on the board, on a pool thread; done or failed runs on the UI thread.
        public void Run(string action, Dictionary<string, object> body, Action<Dictionary<string, object>> done, Action<ClanException> failed)
        {
            // The body, and so the key, is built on the calling thread before the work is queued.
            string sent = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "action", action }, { "key", key }, { "body", body } });
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> answer = null;
                ClanException error = null;
                try { answer = Parse(Request(sent)); }
                catch (ClanException ex) { error = ex; }
                catch (Exception ex) when (ex is WebException || ex is IOException || ex is ArgumentException || ex is InvalidOperationException)
                {
                    // Network failures are wrapped with false as the second argument, while a
                    // refusal built by Request keeps its own notMember flag.
                    error = new ClanException("The clan board did not answer: " + ex.Message, false);
                }
                onUi(delegate
                {
                    if (error != null) failed(error);
                    else done(answer);
                });
            });
        }

        // The player's clan for the game and its server: [Clan] Tag, Name, Player and the
        // members separated by commas. No clan removes the file.
        public void WriteGameFile()
        {
            string game = settings.GameFolder;
            if (!Game.IsGameFolder(game)) return;
            string path = Path.Combine(game, GameFile);
            try
            {
                if (Mine == null)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                // With tag "ABC", name "Alpha", player "P1" and members P1 and P2, the file holds
                // [Clan], Tag=ABC, Name=Alpha, Player=P1 and Members=P1,P2, each on its own CRLF
                // line, in UTF-8 without a byte order mark.
                File.WriteAllText(path, "[Clan]\r\nTag=" + Mine.Clan.Tag + "\r\nName=" + Mine.Clan.Name + "\r\nPlayer=" + Mine.Name +
                    "\r\nMembers=" + string.Join(",", Mine.Clan.Members.ToArray()) + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        private void RaiseChanged()
        {
            if (Changed != null) Changed();
        }

        private void Keep(Dictionary<string, object> answer)
        {
            try
            {
                Directory.CreateDirectory(Reports.DataFolder);
                // The file holds {"key": key, "mine": answer}; a failed write is ignored and
                // leaves whatever file was there before.
                File.WriteAllText(KeptFile, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key", key }, { "mine", answer } }));
            }
            catch (Exception) { }
        }

        // GET of the list when body is null, else a POST of body.
        private string Request(string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Timeout = 15000;
            request.ContentType = "application/json";
            request.Method = body == null ? "GET" : "POST";
            if (body != null)
                using (var stream = request.GetRequestStream())
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    stream.Write(data, 0, data.Length);
                }
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                Dictionary<string, object> refusal;
                using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    try { refusal = Parse(reader.ReadToEnd()); }
                    catch (Exception) { throw ex; }
                object notMember;
                throw new ClanException(refusal.ContainsKey("error") ? Convert.ToString(refusal["error"]) : ex.Message,
                    refusal.TryGetValue("notMember", out notMember) && notMember is bool && (bool)notMember);
            }
        }

        private static Dictionary<string, object> Parse(string json)
        {
            // The serializer's default limit of 2,097,152 characters is raised to 16,777,216,
            // since the list carries each clan's logo as base64 text.
            var answer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(json) as Dictionary<string, object>;
            if (answer == null) throw new ClanException("The clan board gave an answer the launcher does not understand.", false);
            return answer;
        }

        private static MyClan ToMine(Dictionary<string, object> answer)
        {
            // No answer gives no clan. A missing "clan" throws KeyNotFoundException, and a
            // non-boolean "leader" or "moderator" throws InvalidCastException; Use turns both into
            // a refusal.
            if (answer == null) return null;
            return new MyClan
            {
                Clan = ToClan((Dictionary<string, object>)answer["clan"]),
                Leader = answer.ContainsKey("leader") && (bool)answer["leader"],
                Moderator = answer.ContainsKey("moderator") && (bool)answer["moderator"],
                Name = Text(answer, "name"),
                Invite = Text(answer, "invite"),
                Verify = Text(answer, "verify")
            };
        }

        private static ClanInfo ToClan(Dictionary<string, object> clan)
        {
            return new ClanInfo
            {
                Id = Text(clan, "id"),
                Tag = Text(clan, "tag"),
                Name = Text(clan, "name"),
                Discord = Text(clan, "discord"),
                Logo = Text(clan, "logo"),
                Leader = Text(clan, "leader"),
                Members = Texts(clan, "members"),
                Moderators = Texts(clan, "moderators"),
                Servers = Texts(clan, "servers")
            };
        }

        private static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            // A missing key or a null gives "", anything else its text: 7 gives "7" and true gives
            // "True".
            return values.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static List<string> Texts(Dictionary<string, object> values, string name)
        {
            object value;
            // A missing key, a null or a number gives an empty list, while ["a", 2] gives "a" and
            // "2".
            return values.TryGetValue(name, out value) && value is IEnumerable ? ((IEnumerable)value).Cast<object>().Select(Convert.ToString).ToList() : new List<string>();
        }
    }
}
