/*
 * Integration tests that drive the real Api against a Python stub server. StandIn, an xUnit class
 * fixture, picks a free port, starts the stub on it and waits until it accepts connections. It
 * then writes launcher.cfg so that Config points every new Api at the stub, and Dispose kills the
 * process. Each test signs in with the stub's accounts and checks one server flow end to end. The
 * founder-access test starts a second, closed stub and swaps Config.ApiRoot only while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KiwiLauncher.Tests
{
    /// <summary>Starts stubs/kiwi_api.py on a free port, serving a launcher file, and points
    /// launcher.cfg beside the tests at it, as a tester would.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The test binaries, launcher.cfg and KiwiLauncher.exe used by the update test all live in
        /// this folder.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// These bytes are what the update test expects to find in KiwiLauncher.exe.new afterwards.
        /// </summary>
        public static readonly string Served = Path.Combine(Dir, "served-launcher.bin");
        public readonly string Root;
        readonly Process server;

        /// <summary>
        /// The chained constructor runs first, so the server is already up and Root is set when
        /// this body writes launcher.cfg.
        /// </summary>
        public StandIn() : this("--launcher \"" + Served + "\"")
        {
            File.WriteAllBytes(Served, new byte[] { 1, 2, 3, 4, 5 });
            File.WriteAllText(Path.Combine(Dir, "launcher.cfg"), "api=" + Root);
            // Config holds its roots in static state, so it must reload to pick up the new api=
            // line.
            Config.LoadOverrides();
        }

        internal StandIn(string args)
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once to
            // release that port for the stub.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "kiwi_api.py") + "\" --port " + port + " " + args) { UseShellExecute = false });
            Root = "http://127.0.0.1:" + port + "/";
            // Polls every 50 ms; once i reaches 200 (about ten seconds) the filter no longer
            // matches, so the SocketException escapes and the fixture fails.
            for (int i = 0; ; i++)
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) when (i < 200) { Thread.Sleep(50); }
        }

        public static string Stubs
        {
            // Walks up from the test folder until a parent holds stubs; TrimEnd('/') makes
            // GetDirectoryName move up one level instead of just dropping a trailing slash.
            get { var d = Dir; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return Path.Combine(d, "stubs"); }
        }

        public void Dispose() { server.Kill(); }
    }

    public class ApiTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Takes the fixture only so xUnit starts one stub for the whole class.
        /// </summary>
        public ApiTests(StandIn standIn) { }

        /// <summary>
        /// The stub's accounts use the user name plus "-pass" as the password.
        /// </summary>
        static async Task<Api> SignIn(string user)
        {
            var api = new Api();
            api.Token = (await api.Login(user, user + "-pass")).Token;
            return api;
        }

        [Fact]
        public async Task SignInMeAndLogout()
        {
            // A wrong password raises AuthException, the same type that makes Main forget a saved
            // token.
            await Assert.ThrowsAsync<AuthException>(() => new Api().Login("kiwi", "wrong"));
            var api = await SignIn("kiwi");
            var me = await api.Me();
            // Comparing arrays checks all four fields in one assertion and shows every one on
            // failure.
            Assert.Equal(new object[] { "kiwi", "looker1", true, true }, new object[] { me.Username, me.Edition, me.Tester, me.Secured });
            await api.Logout();
            await Assert.ThrowsAsync<AuthException>(() => api.Me());
        }

        [Fact]
        public async Task KeysAreRefusedWithTheServersDetail()
        {
            // Assert.ThrowsAsync matches the exact type, so this also proves that refused keys
            // raise a plain Exception carrying the server's text.
            var e = await Assert.ThrowsAsync<Exception>(() => new Api().Register("newcomer", "pass", "ANY-KEY"));
            Assert.Equal("That key is not valid", e.Message);
            e = await Assert.ThrowsAsync<Exception>(async () => await (await SignIn("moa")).Redeem("ANY-KEY"));
            Assert.Equal("That key is not valid", e.Message);
        }

        [Fact]
        public async Task FounderAccessIsRequestedUntilClosed()
        {
            var api = await SignIn("moa");
            Assert.Equal("none", (await api.Access()).Status);
            var asked = await api.RequestAccess("let me in");
            Assert.Equal("pending", asked.Status);
            Assert.NotEqual(default(DateTime), (await api.Access()).Requested);
            // ApiRoot is restored in finally so the later tests still reach the main stub even if
            // an assertion here fails.
            var root = Config.ApiRoot;
            using (var closed = new StandIn("--closed"))
                try
                {
                    Config.ApiRoot = closed.Root;
                    Assert.False((await new Api().Access()).Open);
                    Assert.Equal("Founder access is closed", (await Assert.ThrowsAsync<Exception>(() => new Api().RequestAccess())).Message);
                }
                finally { Config.ApiRoot = root; }
        }

        [Fact]
        public async Task PromoCodesAreRedeemedAndListed()
        {
            var api = await SignIn("kiwi");
            // The amount is formatted with the current culture's N0, so the expected text is built
            // the same way rather than hard-coding a separator.
            Assert.Equal("Launch  (" + 1500.ToString("N0") + " RUB, 200 XP, medkit x3)", (await api.RedeemPromo("LAUNCH")).Summary);
            var listed = (await api.Promos()).Find(p => p.Code == "LAUNCH");
            Assert.NotEqual(default(DateTime), listed.At);
            Assert.Equal("No such promotion code on this account", (await Assert.ThrowsAsync<Exception>(() => api.RedeemPromo("WELCOME"))).Message);
        }

        [Fact]
        public async Task PresenceCountsPlayersAndPlaytime()
        {
            var api = await SignIn("moa");
            await api.Presence(true);
            // Sleeping just over a second lets the second presence report count at least one
            // second of playtime.
            Thread.Sleep(1100);
            var count = await api.Presence(true);
            Assert.True(count.Playtime >= 1 && count.Total >= 1);
            // An Api with no token is anonymous, so it gets the total count with a playtime of -1.
            Assert.Equal(-1, (await new Api().Players()).Playtime);
        }

        [Fact]
        public async Task CloudSaveSyncsAndSurfacesConflicts()
        {
            var api = await SignIn("kiwi");
            api.Channel = "testing";
            Assert.Null(await api.DownloadSave());
            // Uploading on base version 0 to an empty slot creates version 1.
            Assert.Equal(1, await api.UploadSave(new byte[] { 1, 2, 3 }, 0, false));
            Assert.Equal(3, (await api.Me()).Save.Size);
            // A second upload still based on 0 is stale against version 1, so the exception
            // carries ServerVersion 1.
            var conflict = await Assert.ThrowsAsync<SaveConflictException>(() => api.UploadSave(new byte[] { 9 }, 0, false));
            Assert.Equal(1, conflict.ServerVersion);
            // force skips the version check and moves the cloud save to version 2.
            Assert.Equal(2, await api.UploadSave(new byte[] { 9 }, 0, true));
            Assert.Equal(new byte[] { 9 }, await api.DownloadSave());
        }

        [Fact]
        public async Task WebHandoffAddressAnswersOnce()
        {
            var url = await (await SignIn("moa")).WebHandoffUrl();
            using (var http = new HttpClient())
            {
                Assert.Contains("moa", await http.GetStringAsync(url));
                // The second request to the same address returns 410 Gone, so the handoff link
                // works only once.
                Assert.Equal(HttpStatusCode.Gone, (await http.GetAsync(url)).StatusCode);
            }
        }

        [Fact]
        public void UpdateWritesTheServedLauncherBesideTheExe()
        {
            var fresh = Path.Combine(StandIn.Dir, "KiwiLauncher.exe.new");
            // Deleting first keeps a file left over from an earlier run from passing the final
            // comparison.
            File.Delete(fresh);
            var psi = new ProcessStartInfo("mono", "KiwiLauncher.exe update") { WorkingDirectory = StandIn.Dir, UseShellExecute = false, RedirectStandardOutput = true };
            // Stubs goes ahead of PATH, so any program the launcher starts by name is looked up
            // there first.
            psi.EnvironmentVariables["PATH"] = StandIn.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full redirected pipe cannot
                // block the child.
                Assert.Contains("move /y", p.StandardOutput.ReadToEnd());
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Equal(File.ReadAllBytes(StandIn.Served), File.ReadAllBytes(fresh));
        }
    }
}
