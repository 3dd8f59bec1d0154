using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KiwiLauncher
{
    /// <summary>A 401 from the server = dead/expired session or bad login.
    /// Everything else (network, timeout, odd response) is "can't reach
    /// the server" - the launcher must never boot someone out over a hiccup.</summary>
    internal sealed class AuthException : Exception
    {
        public AuthException(string msg) : base(msg) { }
    }

    /// <summary>The server has a NEWER save than this PC started from - someone
    /// else (or another PC) played since this one last synced.  Syncing would
    /// overwrite it, so the conflict surfaces and the player decides; normal
    /// syncs never resolve it.</summary>
    internal sealed class SaveConflictException : Exception
    {
        public int ServerVersion;
        public DateTime ServerTime;
        public SaveConflictException(int v, DateTime t) : base("The cloud save is newer than this PC's") { ServerVersion = v; ServerTime = t; }
    }

    /// <summary>The cloud save as the server describes it: which version it is,
    /// how big, and when this PC or another last synced it.</summary>
    internal sealed class CloudSave
    {
        public int Version;
        public string Sha256 = "";
        public long Size;
        public DateTime Updated;
    }

    internal sealed class PromoCode
    {
        public string Code = "";
        public string Title = "";
        public string Rewards = "";
        public DateTime At;
        /// <summary>
        /// Title and rewards are combined with two spaces before the parentheses, and either one
        /// stands alone if the other is empty. For example, Title "Launch" with Rewards "500 XP"
        /// gives "Launch  (500 XP)".
        /// </summary>
        public string Summary { get { return Title.Length > 0 ? (Rewards.Length > 0 ? Title + "  (" + Rewards + ")" : Title) : Rewards; } }
    }

    /// <summary>Founder access: the way a hopeful gets a looker 1 account at all.
    /// Open/closed is read from THIS, not the client's build, so closing access
    /// again is a server change, not a launcher one.</summary>
    internal sealed class AccessInfo
    {
        public string Status = "none";
        public bool Open = true;
        public DateTime Requested;
        public string Support = "support@elnevex.example";
    }

    internal sealed class Account
    {
        public string Username = "";
        public string Edition = "";    // "alpha" or "looker1"
        public bool Tester;            // a tester gets whatever build is on the testing channel
        public string Token = "";
        public string Email = "";
        public bool Secured;
        public long Playtime;          // seconds of game they have earned
        public CloudSave Save;         // one save per account, canonical; null if they have none yet
    }

    /// <summary>Client for the Kiwi API (launcher/server/app.py).</summary>
    internal sealed class Api
    {
        /// <summary>
        /// One client is shared by every Api instance. A timeout surfaces as an ordinary exception,
        /// not an AuthException, so it counts as "can't reach the server" rather than a dead
        /// session.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>The session token, sent as a bearer token on every request.</summary>
        public string Token = "";

        /// <summary>The channel in effect, chosen per account by the server.</summary>
        public string Channel = "live";

        static Api()
        {
            // Every request, including the anonymous ones, carries LauncherVersion, so the server
            // can tell which build is calling.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("KiwiLauncher/" + Config.LauncherVersion);
        }

        private HttpRequestMessage Req(HttpMethod method, string path, object body = null)
        {
            var req = new HttpRequestMessage(method, Config.ApiUrl + path);
            // Everything is asked of the logged-in account, so the session
            // token is on every single request - not just the save calls.
            if (Token.Length > 0) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            // The anonymous object's property names become the JSON field names, so renaming one
            // changes what the server receives.
            if (body != null) req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            return req;
        }

        /// <summary>
        /// The body is parsed even for errors, so the server's "detail" text can be shown. A body
        /// that is not JSON becomes an empty dictionary, which means a success with an odd body
        /// yields defaults instead of throwing.
        /// </summary>
        private static async Task<Dictionary<string, object>> Read(HttpResponseMessage resp)
        {
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            Dictionary<string, object> d = null;
            try { d = Json.Deserialize<Dictionary<string, object>>(text); } catch { }
            d = d ?? new Dictionary<string, object>();
            if (resp.IsSuccessStatusCode) return d;
            // A non-string or missing "detail" falls back to the status code, for example "Server
            // error 503".
            var err = d.ContainsKey("detail") && d["detail"] as string != null ? (string)d["detail"] : "Server error " + (int)resp.StatusCode;
            // Only 401 becomes an AuthException; every other failure stays a plain Exception, so
            // it is never treated as a sign-out.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new AuthException(err);
            throw new Exception(err);
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            // A missing or null value gives "", never null, so callers can test .Length directly.
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static Account ToAccount(Dictionary<string, object> d)
        {
            // Missing flags read as false and a missing playtime reads as 0.
            var a = new Account { Username = Str(d, "username"), Edition = Str(d, "edition"), Token = Str(d, "token") };
            object tester; a.Tester = d.TryGetValue("tester", out tester) && tester is bool && (bool)tester;
            a.Email = Str(d, "email");
            object sec, pt;
            a.Secured = d.TryGetValue("secured", out sec) && sec is bool && (bool)sec;
            a.Playtime = d.TryGetValue("playtime", out pt) && pt != null ? Convert.ToInt64(pt) : 0;
            object sv;
            // Save stays null unless "save" is an object. Inside that object, version, size and
            // updated are read directly, so only sha256 may be absent.
            if (d.TryGetValue("save", out sv))
            {
                var s = sv as Dictionary<string, object>;
                if (s != null)
                    a.Save = new CloudSave { Version = Convert.ToInt32(s["version"]), Sha256 = Str(s, "sha256"), Size = Convert.ToInt64(s["size"]), Updated = FromUnix(Convert.ToDouble(s["updated"])) };
            }
            return a;
        }

        public async Task<Account> Register(string user, string pass, string key) { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "register", new { username = user, password = pass, key = key })).ConfigureAwait(false)) { return ToAccount(await Read(r).ConfigureAwait(false)); } }

        /// <summary>Whether new accounts can be opened and who to write to.  No
        /// account yet, so no session - this is the one request made signed out.</summary>
        public async Task<AccessInfo> Access() { using (var r = await Http.SendAsync(Req(HttpMethod.Get, "access")).ConfigureAwait(false)) { return ToAccess(await Read(r).ConfigureAwait(false)); } }

        public async Task<AccessInfo> RequestAccess(string message = "") { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "access", new { message = message })).ConfigureAwait(false)) { return ToAccess(await Read(r).ConfigureAwait(false)); } }

        private static AccessInfo ToAccess(Dictionary<string, object> d)
        {
            var a = new AccessInfo { Status = Str(d, "status") };
            if (a.Status.Length == 0) a.Status = "none";
            // Access counts as open unless the server sends an actual false; a missing or non-bool
            // value keeps it open.
            object open; a.Open = !d.TryGetValue("open", out open) || !(open is bool) || (bool)open;
            object req; if (d.TryGetValue("requested", out req) && req != null) a.Requested = FromUnix(Convert.ToDouble(req));
            // The built-in support address is kept unless the server sends a non-empty one.
            if (Str(d, "support").Length > 0) a.Support = Str(d, "support");
            return a;
        }

        /// <summary>
        /// Returns the edition the key granted, or "" if the answer carries none.
        /// </summary>
        public async Task<string> Redeem(string key) { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "redeem", new { key = key })).ConfigureAwait(false)) { return Str(await Read(r).ConfigureAwait(false), "edition"); } }

        /// <summary>Redeem one of your own promotion codes for its rewards.</summary>
        public async Task<PromoCode> RedeemPromo(string code)
        {
            using (var r = await Http.SendAsync(Req(HttpMethod.Post, "promo/redeem", new { code = code })).ConfigureAwait(false))
                return ToPromo(await Read(r).ConfigureAwait(false));
        }

        /// <summary>Every promotion code on the account, with what each gave -
        /// so a used one can be read back and its rewards claimed again.</summary>
        public async Task<List<PromoCode>> Promos()
        {
            using (var r = await Http.SendAsync(Req(HttpMethod.Get, "promo")).ConfigureAwait(false))
            {
                var d = await Read(r).ConfigureAwait(false);
                var list = new List<PromoCode>();
                object codes;
                // A missing or non-list "codes" gives an empty list, and rows that are not objects
                // are skipped.
                if (d.TryGetValue("codes", out codes))
                {
                    var seq = codes as System.Collections.IEnumerable;
                    if (seq != null)
                        foreach (var item in seq)
                        {
                            var row = item as Dictionary<string, object>;
                            if (row != null) list.Add(ToPromo(row));
                        }
                }
                return list;
            }
        }

        private static PromoCode ToPromo(Dictionary<string, object> d)
        {
            var p = new PromoCode { Code = Str(d, "code"), Title = Str(d, "title") };
            object at; if (d.TryGetValue("at", out at) && at != null) p.At = FromUnix(Convert.ToDouble(at));
            var parts = new List<string>();
            object rw;
            if (d.TryGetValue("rewards", out rw))
            {
                var r = rw as Dictionary<string, object>;
                if (r != null)
                {
                    object roubles, xp, items;
                    // The pieces are joined in this order: roubles, XP, items. For example,
                    // roubles 1500, xp 200 and items [{id "medkit", count 3}] give "1,500 RUB, 200
                    // XP, medkit x3". The group separator follows the current culture.
                    if (r.TryGetValue("roubles", out roubles) && roubles != null) parts.Add(Convert.ToInt64(roubles).ToString("N0") + " RUB");
                    if (r.TryGetValue("xp", out xp) && xp != null) parts.Add(Convert.ToInt64(xp).ToString("N0") + " XP");
                    if (r.TryGetValue("items", out items))
                    {
                        var seq = items as System.Collections.IEnumerable;
                        if (seq != null)
                            foreach (var it in seq)
                            {
                                var row = it as Dictionary<string, object>;
                                if (row == null) continue;
                                int count; object c;
                                // A missing count means 1, and a count of 1 or less gets no "x"
                                // suffix.
                                count = row.TryGetValue("count", out c) && c != null ? Convert.ToInt32(c) : 1;
                                parts.Add(Str(row, "id") + (count > 1 ? " x" + count : ""));
                            }
                    }
                }
            }
            // With no rewards this is "", and Summary then shows the title alone.
            p.Rewards = string.Join(", ", parts);
            return p;
        }

        public async Task<Account> Login(string user, string pass) { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "login", new { username = user, password = pass })).ConfigureAwait(false)) { return ToAccount(await Read(r).ConfigureAwait(false)); } }

        /// <summary>People in a game: everyone overall, and of them those few
        /// the server has agreed are only testing.  Presence is the heartbeat,
        /// so counting it is all this has to do - no accounts are enumerated.</summary>
        public struct PlayerCount { public int Total, Live, Testing; public long Playtime; }

        private static PlayerCount ToCount(Dictionary<string, object> d)
        {
            // Counts the server leaves out read as 0.
            int N(string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToInt32(v) : 0; }
            // A value of -1 marks that no playtime was sent, which keeps it distinct from a real
            // 0.
            object pt; long play = d.TryGetValue("playtime", out pt) && pt != null ? Convert.ToInt64(pt) : -1;
            return new PlayerCount { Total = N("in_game"), Live = N("live"), Testing = N("testing"), Playtime = play };
        }

        /// <summary>How many are in a game right now.  A guest sees the total;
        /// a signed-in player also sees who of that total are only testing.</summary>
        public async Task<PlayerCount> Players() { using (var r = await Http.SendAsync(Req(HttpMethod.Get, "players")).ConfigureAwait(false)) { return ToCount(await Read(r).ConfigureAwait(false)); } }

        /// <summary>Still playing.  Sent as a heartbeat; the answer carries the
        /// current counts.</summary>
        public async Task<PlayerCount> Presence(bool playing) { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "presence", new { playing = playing, channel = Channel })).ConfigureAwait(false)) { return ToCount(await Read(r).ConfigureAwait(false)); } }

        /// <summary>Tell the server this session is over.  Best-effort: a crash
        /// or a kill cannot be sent, and the server expires the record itself.</summary>
        public async Task Logout() { try { using (var r = await Http.SendAsync(Req(HttpMethod.Post, "logout")).ConfigureAwait(false)) { } } catch { } }

        public async Task<Account> Me() { using (var r = await Http.SendAsync(Req(HttpMethod.Get, "me?channel=" + Channel)).ConfigureAwait(false)) { return ToAccount(await Read(r).ConfigureAwait(false)); } }
        /// <summary>
        /// A 404 means the account has no save yet and returns null. Any other failure goes through
        /// Read, which always throws for a non-success status, so the bytes are read only on
        /// success.
        /// </summary>
        public async Task<byte[]> DownloadSave() { using (var r = await Http.SendAsync(Req(HttpMethod.Get, "save?channel=" + Channel)).ConfigureAwait(false)) { if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return null; if (!r.IsSuccessStatusCode) { await Read(r).ConfigureAwait(false); } return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false); } }

        /// <summary>SHA256 of this running exe, lowercase hex.</summary>
        public static string OwnSha()
        {
            // Any failure gives "". That can never equal a 64-character hash, so an unreadable exe
            // always looks different from the server's.
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = System.IO.File.OpenRead(System.Reflection.Assembly.GetEntryAssembly().Location))
                {
                    var sb = new StringBuilder();
                    // Lowercase "x2" matches the format the update hash check compares against.
                    foreach (var b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>What the server currently has:
        /// (version, sha256).  Anonymous; just whatever was uploaded last.</summary>
        public async Task<(int version, string sha256)> LatestLauncher()
        {
            // This request is built without Req, so no session token is sent. A missing version
            // reads as 0.
            using (var r = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, Config.ApiUrl + "launcher")).ConfigureAwait(false))
            {
                var d = await Read(r).ConfigureAwait(false);
                object v; return (d.TryGetValue("version", out v) ? Convert.ToInt32(v) : 0, Str(d, "sha256"));
            }
        }

        /// <summary>Replace this process's own exe with the server's and start it.
        /// Windows will not let a running exe be overwritten, so the new one is
        /// written beside it, a tiny script swaps them once this process is gone,
        /// and the new launcher starts itself.</summary>
        public async Task<bool> UpdateLauncher(string sha, IProgress<int> percent)
        {
            var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            var fresh = exe + ".new";
            // The download streams from the headers on, so progress can be reported while it
            // arrives rather than only at the end.
            using (var r = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, Config.ApiUrl + "launcher/download"), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                // Without a Content-Length the total is 0 and no progress is reported.
                var total = r.Content.Headers.ContentLength ?? 0;
                using (var src = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var ms = new System.IO.MemoryStream())
                {
                    var buf = new byte[65536]; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // For example, 3,276,800 of 6,553,600 bytes reports 50. The product is
                        // computed in long, so large files do not overflow.
                        if (total > 0) percent?.Report((int)((ms.Length * 100) / total));
                    }
                    var data = ms.ToArray();
                    // Never start an exe that isn't exactly what the server said it was.
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    {
                        var sb = new StringBuilder();
                        foreach (var b in sha256.ComputeHash(data)) sb.Append(b.ToString("x2"));
                        // The comparison is exact and case-sensitive, so sha must be lowercase
                        // hex. A mismatch throws before anything is written to disk.
                        if (sb.ToString() != sha) throw new Exception("launcher download was corrupted - try again");
                    }
                    // The new file is written beside the exe, in the same folder, so the later
                    // move replaces it in place.
                    System.IO.File.WriteAllBytes(fresh, data);
                }
            }
            // The script deletes itself as its last step.
            var cmd = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kiwi_launcher_update.cmd");
            System.IO.File.WriteAllText(cmd,
                "@echo off\r\n" +
                // two pings = one second, enough for the old exe to have fully exited
                "ping -n 2 127.0.0.1 >nul\r\n" +
                ":retry\r\n" +
                // Windows holds an exited process's image for a moment after the
                // handle can already open it, so the move is retried rather than
                // assumed to work the first time.
                "move /y \"" + fresh + "\" \"" + exe + "\" >nul 2>&1 || (ping -n 2 127.0.0.1 >nul & goto retry)\r\n" +
                "start \"\" \"" + exe + "\"\r\n" +
                "del \"%~f0\"\r\n");
            // The script's move keeps retrying while the old exe is locked, so the update finishes
            // only once this process exits.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "cmd.exe", "/c \"" + cmd + "\"") { CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            return true;
        }

        /// <summary>Send a whole canonical save (the server's copy of one - the
        /// client does the backup and the merge first).  baseVersion is the
        /// version this merge started from, so a save taken before that is noticed.</summary>
        public async Task<int> UploadSave(byte[] data, int baseVersion, bool force)
        {
            // The force flag is added to the query only when set. The base version always goes in
            // the X-Base-Version header.
            var req = Req(HttpMethod.Put, "save?channel=" + Channel + (force ? "&force=1" : ""));
            req.Content = new ByteArrayContent(data);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            req.Headers.Add("X-Base-Version", baseVersion.ToString());
            using (var r = await Http.SendAsync(req).ConfigureAwait(false))
            {
                // 409 is not a failure to report as-is - it is the ONE answer that
                // has to reach the player intact (the cloud holds progress this
                // launcher never saw) - so it becomes its own exception carrying
                // what the server had, rather than a generic message.
                if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    var text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var d = Json.Deserialize<Dictionary<string, object>>(text);
                    // The conflict body must carry version and updated, because both are read
                    // without a fallback.
                    throw new SaveConflictException(Convert.ToInt32(d["version"]), FromUnix(Convert.ToDouble(d["updated"])));
                }
                var ok = await Read(r).ConfigureAwait(false);
                // The number returned is the new version the server assigned to this upload.
                return Convert.ToInt32(ok["version"]);
            }
        }

        static DateTime FromUnix(double t)
        {
            // The server sends seconds since 1970 UTC, and they are shown in local time. For
            // example, 86400 is 2 January 1970 00:00 UTC.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime();
        }
        /// <summary>A single-use sign-in address for the website - see
        /// WebsiteHandoff in server\app.py.</summary>
        public async Task<string> WebHandoffUrl()
        {
            // The address is single-use, so a fresh one is needed each time the site is opened.
            using (var r = await Http.SendAsync(Req(HttpMethod.Post, "account/handoff")).ConfigureAwait(false))
            { return Str(await Read(r).ConfigureAwait(false), "url"); }
        }
    }
}
