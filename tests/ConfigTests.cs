/*
 * Unit tests for Config's parsing and path rules and for a Settings round-trip. Each test pins one
 * rule with concrete inputs and expected strings. The override test writes launcher.cfg beside the
 * tests and always deletes it, and the settings test points the config folder at a temporary
 * place.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Config's roots and launcher.cfg are shared

namespace KiwiLauncher.Tests
{
    public class ConfigTests
    {
        static readonly string Cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");

        [Fact]
        public void VersionNameCountsHotfixesWithinTheBuild()
        {
            // Build 3 with hotfix 2 gives the suffix 3002, while build 0 drops the suffix entirely
            // even with hotfix 5.
            Assert.Equal("Alpha 0.1.3002", Config.VersionName(3, 2));
            Assert.Equal("Alpha 0.1", Config.VersionName(0, 5));
        }

        [Fact]
        public void InstallDirForGivesTestingASibling()
        {
            // For testing, the trailing slash is trimmed and "_Testing" is appended to make a
            // sibling folder; live returns the input unchanged, slash included.
            Assert.Equal("/games/Kiwi_Testing", Config.InstallDirFor("/games/Kiwi/", "testing"));
            Assert.Equal("/games/Kiwi/", Config.InstallDirFor("/games/Kiwi/", "live"));
        }

        [Fact]
        public void ReadKeyValuesSkipsCommentsAndKeepsTheLastValue()
        {
            var file = Path.GetTempFileName();
            // The lines cover four rules: a "#" line is skipped, only the first "=" splits so
            // "-a=b" survives, keys are lowercased, and a later duplicate key wins.
            File.WriteAllLines(file, new[] { "# api=http://skipped", "Args=-a=b", "key=one", "KEY=two" });
            var kv = Config.ReadKeyValues(file);
            File.Delete(file);
            Assert.Equal(2, kv.Count);
            Assert.Equal("-a=b", kv["args"]);
            Assert.Equal("two", kv["key"]);
        }

        /// <summary>
        /// Writes the override file and reloads at once, because Config only reads it on
        /// LoadOverrides.
        /// </summary>
        static void Overrides(string text) { File.WriteAllText(Cfg, text); Config.LoadOverrides(); }

        [Fact]
        public void LoadOverridesPrefersApiAndReRootsTheApiWithServer()
        {
            try
            {
                // A server root gains "kiwi/", while an explicit api= line wins for the API root
                // and gains "api/".
                Overrides("server=http://127.0.0.1:9/downloads\napi=http://127.0.0.1:8/");
                Assert.Equal("http://127.0.0.1:9/downloads/kiwi/", Config.ServerUrl);
                Assert.Equal("http://127.0.0.1:8/api/", Config.ApiUrl);
                Overrides("server=http://127.0.0.1:7");
                Assert.Equal("http://127.0.0.1:7/api/", Config.ApiUrl);
                // Empty values leave the roots from the previous load in place rather than
                // resetting them.
                Overrides("server=\napi=");
                Assert.Equal("http://127.0.0.1:7/kiwi/", Config.ServerUrl);
                Assert.Equal("http://127.0.0.1:7/api/", Config.ApiUrl);
            }
            finally { File.Delete(Cfg); }
        }

        [Fact]
        public void SettingsSaveThenLoadKeepsEveryFieldAndTheTokenEncrypted()
        {
            // Redirecting XDG_CONFIG_HOME keeps the test away from the real settings; AppDataDir
            // follows it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "kiwi-tests-config"));
            var file = Path.Combine(Config.AppDataDir, "settings.txt");
            new Settings { InstallDir = "/games/Kiwi", Username = "kiwi", Token = "session-token", ExtraArgs = "-log", ShowLog = true, CloseOnPlay = false, Channel = "testing" }.Save();
            // The token must not appear as plain text in the file, yet Load must still return it.
            Assert.DoesNotContain("session-token", File.ReadAllText(file));
            var s = Settings.Load();
            Assert.Equal(new object[] { "/games/Kiwi", "kiwi", "session-token", "-log", true, false, "testing" },
                new object[] { s.InstallDir, s.Username, s.Token, s.ExtraArgs, s.ShowLog, s.CloseOnPlay, s.Channel });
            // An unknown channel value is not kept: Load falls back to live.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Channel=testing", "Channel=beta"));
            Assert.Equal("live", Settings.Load().Channel);
        }
    }
}
