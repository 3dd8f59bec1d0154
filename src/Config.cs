using System;
using System.Collections.Generic;
using System.IO;

namespace KiwiLauncher
{
    internal static class Config
    {
        /// <summary>Bump this in the same change as every new launcher build -
        /// the server refuses anything older, so launchers can be forced to
        /// update before they talk to it.</summary>
        public const int LauncherVersion = 19;

        /// <summary>Marketing version from the build counter and hotfix.
        /// Derived, never stored, so the two cannot drift.</summary>
        public static string VersionName(int build, int hotfix = 0)
        {
            // For example, build 3 with hotfix 2 gives "Alpha 0.1.3002". Hotfix has to stay below
            // 1000, or it runs into the next build: build 3 with hotfix 1000 gives the same as
            // build 4 with hotfix 0.
            return build <= 0 ? "Alpha 0.1" : "Alpha 0.1." + (build * 1000 + hotfix);
        }

        /// <summary>Everything shown to a player runs on one domain.</summary>
        public const string WebUrl = "https://elnevex.example/";

        /// <summary>
        /// Both roots always end in "/", so paths are appended without a separator.
        /// </summary>
        public static string ServerUrl { get { return ServerRoot + "kiwi/"; } }
        public static string ApiUrl { get { return ApiRoot + "api/"; } }

        /// <summary>Override the servers for testing: put server=URL and/or
        /// api=URL in launcher.cfg beside the exe.  api= wins; without it, a
        /// re-rooted server= is used for the API too, since a local server
        /// serves its downloads as well.</summary>
        public static void LoadOverrides()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");
                // Without the file the compiled-in hosts stay. Any error leaves whatever was
                // already applied.
                if (!File.Exists(path)) return;
                bool gotApi = false;
                foreach (var kv in ReadKeyValues(path))
                {
                    // Empty values are ignored, and a trailing "/" is added when it is missing.
                    if (kv.Key.Equals("server", StringComparison.OrdinalIgnoreCase) && kv.Value.Length > 0)
                        ServerRoot = kv.Value.EndsWith("/") ? kv.Value : kv.Value + "/";
                    if (kv.Key.Equals("api", StringComparison.OrdinalIgnoreCase) && kv.Value.Length > 0)
                    {
                        ApiRoot = kv.Value.EndsWith("/") ? kv.Value : kv.Value + "/";
                        gotApi = true;
                    }
                }
                // No api= but the downloads were re-rooted: fall back to that root
                // rather than pointing the API back at the public server.
                if (!gotApi && !ServerRoot.StartsWith("https://builds.ixletra.example", StringComparison.OrdinalIgnoreCase))
                    ApiRoot = ServerRoot;
            }
            catch { }
        }

        /// <summary>Reads key=value lines; lines starting with # are skipped and
        /// keys are matched case-insensitively.</summary>
        public static Dictionary<string, string> ReadKeyValues(string file)
        {
            // Each line is split at its first "=", so values may contain "=". A line beginning
            // with "=" is skipped, and a repeated key keeps its last value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>Where downloads come from.  Every copy of the launcher already
        /// shipped targets exactly this URL and carries no other, so it keeps
        /// getting updates, games and patches for as long as that host keeps
        /// serving.  Move this with a full release rather than pointing it elsewhere.</summary>
        public static string ServerRoot = "https://builds.ixletra.example/";

        /// <summary>The API, on its own host; launcher.cfg still wins for a
        /// test pointed at another host.</summary>
        public static string ApiRoot = "https://api.elnevex.example/";
        public const string GameExe = "ExtractCoop.exe";

        /// <summary>Per-user AppData, kept apart from the install directory so
        /// nothing the player creates is lost when the game is reinstalled.</summary>
        public static string AppDataDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KiwiLauncher"); } }
        public static string DefaultInstallDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EscapeFromKiwi"); } }
        /// <summary>Unreal's Saved\ (the in-game log, crash dumps).</summary>
        public static string GameSavedDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExtractCoop", "Saved"); } }

        /// <summary>The folder for a channel: the chosen folder itself for live,
        /// a "_Testing" sibling for testing, so the two never come down to one
        /// another and a switch is instant rather than another multi-GB download.
        /// Derived, never stored: the two cannot drift.</summary>
        public static string InstallDirFor(string baseDir, string channel)
        {
            // Only exactly "testing" gets the sibling folder. Trailing slashes are trimmed first,
            // so "C:\Games\Kiwi\" becomes "C:\Games\Kiwi_Testing".
            return channel == "testing"
                ? baseDir.TrimEnd('\\', '/') + "_Testing"
                : baseDir;
        }
    }

    internal sealed class Settings
    {
        public string InstallDir = Config.DefaultInstallDir;
        public string Username = "";
        // Persisted DPAPI-encrypted (CurrentUser scope) in the launcher's roaming
        // AppData folder, so it outlives a reinstall of the launcher itself.
        public string Token = "";
        public string ExtraArgs = "";
        public bool ShowLog;
        public bool CloseOnPlay = true;
        public string Channel = "live";

        private static string FilePath { get { return Path.Combine(Config.AppDataDir, "settings.txt"); } }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                // Any error returns the defaults for every field not yet read.
                if (!File.Exists(FilePath)) return s;
                var kv = Config.ReadKeyValues(FilePath);
                string v;
                if (kv.TryGetValue("InstallDir", out v) && v.Length > 0) s.InstallDir = v;
                if (kv.TryGetValue("Username", out v)) s.Username = v;
                // A token that cannot be decrypted, for example one written by another Windows
                // user, becomes "", so the player simply signs in again.
                if (kv.TryGetValue("Token", out v)) s.Token = Unprotect(v);
                if (kv.TryGetValue("ExtraArgs", out v)) s.ExtraArgs = v;
                // ShowLog is on only for "1", while CloseOnPlay stays on unless it is "0", which
                // matches the field defaults.
                if (kv.TryGetValue("ShowLog", out v)) s.ShowLog = v == "1";
                if (kv.TryGetValue("CloseOnPlay", out v)) s.CloseOnPlay = v != "0";
                // Any channel value other than these two keeps "live".
                if (kv.TryGetValue("Channel", out v) && (v == "live" || v == "testing")) s.Channel = v;
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Config.AppDataDir);
                // A failed write is swallowed, so the settings simply stay unsaved.
                File.WriteAllLines(FilePath, new string[]
                {
                    "InstallDir=" + InstallDir,
                    "Username=" + Username,
                    // Encrypted: the session token grants play, so it is never
                    // written in the clear.
                    "Token=" + Protect(Token),
                    "ExtraArgs=" + ExtraArgs,
                    "ShowLog=" + (ShowLog ? "1" : "0"),
                    "CloseOnPlay=" + (CloseOnPlay ? "1" : "0"),
                    "Channel=" + Channel,
                });
            }
            catch { }
        }

        /// <summary>
        /// Protect and Unprotect must use the same entropy bytes. Changing them makes every stored
        /// token unreadable, and it then loads as "".
        /// </summary>
        static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("EscapeFromKiwi.Launcher");
        static string Protect(string s)
        {
            // If encryption fails, "" is stored, so the token is never written in the clear.
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(s), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
        static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(s), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
    }
}
