/*
 * Runs one command-line job against the game's server and exits with a status code. Main loads the
 * override file and the saved settings, builds one Api from the saved token and channel, then
 * hands the arguments to Run. Run switches on the first word and prints what came back. Settings
 * is the only state a command changes, and each change is saved at once. Failures come back to
 * Main as exceptions: an AuthException clears the stored token, any other error keeps it, and both
 * return 1; an unknown command prints the usage and returns 2.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace KiwiLauncher
{
    /// <summary>The start: overrides first, then the player's settings, then one
    /// Api carrying their session.  Each command is one job, printing what came back.</summary>
    internal static class Program
    {
        /// <summary>
        /// Printed by Run whenever no case matches, including a known command given the wrong
        /// number of arguments.
        /// </summary>
        const string Usage = "usage: KiwiLauncher [login USER PASSWORD | register USER PASSWORD KEY | logout | me | access | request-access [MESSAGE]"
            + " | redeem KEY | promo CODE | promos | players | presence playing|idle | channel live|testing"
            + " | upload FILE BASEVERSION [force] | download FILE | update | web]";

        static int Main(string[] args)
        {
            // Runs before Settings and Api are created, so every address read after this point
            // already reflects launcher.cfg.
            Config.LoadOverrides();
            var settings = Settings.Load();
            // The Api starts with the saved session; an empty token means nobody is signed in,
            // which the bare command reports as "(nobody)".
            var api = new Api { Token = settings.Token, Channel = settings.Channel };
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so the catch clauses below see AuthException and
            // HttpRequestException directly.
            try { return Run(args, settings, api).GetAwaiter().GetResult(); }
            catch (AuthException e)
            {
                // The session is dead: forget it, so the next start asks for a sign-in.
                settings.Token = ""; settings.Save();
                Console.Error.WriteLine(e.Message + " - please sign in again.");
                return 1;
            }
            catch (Exception e)
            {
                // Anything else keeps the token: never boot someone out over a hiccup.
                Console.Error.WriteLine(e is HttpRequestException ? "Can't reach the server: " + e.GetBaseException().Message : e.Message);
                return 1;
            }
        }

        static async Task<int> Run(string[] a, Settings s, Api api)
        {
            // With no arguments the command is the empty string, which selects the status report
            // below.
            var cmd = a.Length > 0 ? a[0] : "";
            switch (cmd)
            {
                case "":
                    Console.WriteLine("API: " + Config.ApiUrl + "\nServer: " + Config.ServerUrl);
                    Console.WriteLine("Signed in: " + (s.Token.Length > 0 ? s.Username : "(nobody)"));
                    Console.WriteLine("Channel: " + s.Channel + "\nInstall: " + Config.InstallDirFor(s.InstallDir, s.Channel));
                    return 0;
                // The when guards check the argument count, so "login kiwi" with a missing
                // password matches nothing and falls through to the usage text.
                case "login" when a.Length == 3:
                case "register" when a.Length == 4:
                    // Both login (USER PASSWORD) and register (USER PASSWORD KEY) return an
                    // account whose token becomes the saved session.
                    var acc = cmd == "login" ? await api.Login(a[1], a[2]) : await api.Register(a[1], a[2], a[3]);
                    // Username and token are saved together, so the next start signs in without
                    // asking.
                    s.Username = acc.Username; s.Token = acc.Token; s.Save();
                    Console.WriteLine("Signed in as " + acc.Username + " (" + acc.Edition + ")");
                    return 0;
                case "logout":
                    // The server call comes first: if it throws an AuthException, Main still
                    // clears the token, while any other failure leaves it saved.
                    await api.Logout();
                    s.Token = ""; s.Save();
                    Console.WriteLine("Signed out");
                    return 0;
                case "me":
                    var me = await api.Me();
                    Console.WriteLine(me.Username + ": edition " + me.Edition + ", tester " + me.Tester + ", email " + me.Email
                        + ", secured " + me.Secured + ", playtime " + me.Playtime + "s");
                    // Save is null when the account has no cloud save, so the line is skipped
                    // rather than failing.
                    if (me.Save != null) Console.WriteLine("Cloud save: version " + me.Save.Version + ", " + me.Save.Size + " bytes, " + me.Save.Updated);
                    return 0;
                case "access":
                case "request-access":
                    // The message is optional; "request-access" alone sends an empty string.
                    var ac = cmd == "access" ? await api.Access() : await api.RequestAccess(a.Length > 1 ? a[1] : "");
                    // A default Requested time means no request was ever made, so that part is
                    // left out.
                    Console.WriteLine("Founder access: " + ac.Status + ", open " + ac.Open
                        + (ac.Requested != default(DateTime) ? ", requested " + ac.Requested : "") + ", support " + ac.Support);
                    return 0;
                case "redeem" when a.Length == 2:
                    Console.WriteLine("Edition: " + await api.Redeem(a[1]));
                    return 0;
                case "promo" when a.Length == 2:
                    Console.WriteLine((await api.RedeemPromo(a[1])).Summary);
                    return 0;
                case "promos":
                    foreach (var p in await api.Promos())
                        Console.WriteLine(p.Code + ": " + p.Summary + (p.At != default(DateTime) ? ", redeemed " + p.At : ""));
                    return 0;
                case "players":
                // "players" takes any number of arguments; "presence" needs exactly playing or
                // idle, and Presence(true) means playing.
                case "presence" when a.Length == 2 && (a[1] == "playing" || a[1] == "idle"):
                    var pc = cmd == "players" ? await api.Players() : await api.Presence(a[1] == "playing");
                    Console.WriteLine("In game: " + pc.Total + " (live " + pc.Live + ", testing " + pc.Testing + ")"
                        + (pc.Playtime >= 0 ? ", your playtime " + pc.Playtime + "s" : ""));
                    return 0;
                case "channel" when a.Length == 2 && (a[1] == "live" || a[1] == "testing"):
                    // Only the saved setting changes; the Api built in Main keeps the old channel,
                    // which is harmless because the process ends here.
                    s.Channel = a[1]; s.Save();
                    Console.WriteLine("Channel: " + s.Channel);
                    return 0;
                case "upload" when a.Length >= 3:
                    // BASEVERSION is the cloud version the file was based on; a non-number makes
                    // int.Parse throw, which Main prints and turns into exit code 1.
                    try { Console.WriteLine("Uploaded: version " + await api.UploadSave(File.ReadAllBytes(a[1]), int.Parse(a[2]), a.Length > 3 && a[3] == "force")); }
                    catch (SaveConflictException e)
                    {
                        // A conflict is reported with the server's version and time and returns 1,
                        // without retrying; rerunning with force overwrites.
                        Console.WriteLine("Conflict: the cloud holds version " + e.ServerVersion + " from " + e.ServerTime + "; add force to overwrite it");
                        return 1;
                    }
                    return 0;
                case "download" when a.Length == 2:
                    var data = await api.DownloadSave();
                    // A null result means no cloud save, which is not an error, so the exit code
                    // stays 0.
                    if (data == null) { Console.WriteLine("This account has no cloud save yet"); return 0; }
                    File.WriteAllBytes(a[1], data);
                    Console.WriteLine("Downloaded " + data.Length + " bytes to " + a[1]);
                    return 0;
                case "update":
                    var latest = await api.LatestLauncher();
                    // An empty hash from the server, or one equal to this executable's, counts as
                    // up to date, so nothing is downloaded.
                    if (latest.sha256.Length == 0 || latest.sha256 == Api.OwnSha()) { Console.WriteLine("The launcher is up to date"); return 0; }
                    await api.UpdateLauncher(latest.sha256, new ConsoleProgress());
                    // The leading newline ends the carriage-return progress line written by
                    // ConsoleProgress.
                    Console.WriteLine("\nUpdated to version " + latest.version + "; it starts once this launcher exits");
                    return 0;
                case "web":
                    Console.WriteLine(await api.WebHandoffUrl());
                    return 0;
            }
            // Exit code 2 keeps usage errors apart from failed requests, which return 1.
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>Reports on the calling thread, so the percentages print in order.</summary>
        sealed class ConsoleProgress : IProgress<int> { public void Report(int percent) { Console.Write("\rDownloading " + percent + "%"); } }
    }
}
