/*
 * Runs an online session against a remote service: Initialize loads or creates a per-install
 * identifier, StartAsync exchanges it for a session token plus optional version and news data and
 * starts a heartbeat, and End stops the heartbeat and reports the close once. Network and file
 * failures are swallowed, so the game keeps running offline; without a token, heartbeats and End
 * do nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Buildaria.Core
{
    public static class SessionManager
    {
        /// <summary>
        /// Re-read on every access, so the environment variable, when set, overrides the built-in
        /// default.
        /// </summary>
        private static string BaseUrl => (Environment.GetEnvironmentVariable("BUILDARIA_SERVICE_URL") ?? "https://www.game-service.example") + "/api/session";
        private const string InstallIdFile = "install_id";
        private const int HeartbeatIntervalMs = 60_000;

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        private static string _installId;
        private static string _sessionToken;
        private static Timer _heartbeatTimer;
        private static bool _sessionEnded;

        public static string RemoteVersion { get; private set; }
        public static JsonElement? News { get; private set; }

        public static void Initialize(string userDataPath)
        {
            _installId = LoadOrCreateInstallId(userDataPath);
        }

        public static async Task StartAsync()
        {
            try
            {
                // Initialize must run first, or install_id is serialized as null.
                var body = JsonSerializer.Serialize(new { install_id = _installId });
                var res = await _http.PostAsync($"{BaseUrl}/start",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                res.EnsureSuccessStatusCode();

                var json = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // session_token is required: GetProperty throws if it is absent, the catch
                // swallows that, and no heartbeat timer is created.
                _sessionToken = root.GetProperty("session_token").GetString();
                RemoteVersion = root.TryGetProperty("version", out var v) ? v.GetString() : null;
                // Cloned because the element would otherwise point into the JsonDocument that is
                // disposed when this block ends.
                News = root.TryGetProperty("news", out var n) ? n.Clone() : null;

                // The first heartbeat fires one interval after start and then every 60 seconds;
                // the returned task is discarded.
                _heartbeatTimer = new Timer(_ => _ = SendHeartbeatAsync(),
                    null, HeartbeatIntervalMs, HeartbeatIntervalMs);
            }
            catch { /* silent fail */ }
        }

        public static void End()
        {
            // The flag makes End one-shot; a second call, or one before a token exists, returns at
            // once.
            if (_sessionEnded || string.IsNullOrEmpty(_sessionToken)) return;
            _sessionEnded = true;

            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;

            try
            {
                var body = JsonSerializer.Serialize(new { session_token = _sessionToken });
                // Fire-and-forget: the empty continuation observes the outcome, failures included,
                // and nothing waits for it.
                _ = _http.PostAsync($"{BaseUrl}/end",
                    new StringContent(body, Encoding.UTF8, "application/json"))
                    .ContinueWith(_ => { });
            }
            catch { /* silent fail */ }
        }

        private static async Task SendHeartbeatAsync()
        {
            if (string.IsNullOrEmpty(_sessionToken)) return;
            try
            {
                var body = JsonSerializer.Serialize(new { session_token = _sessionToken });
                await _http.PostAsync($"{BaseUrl}/heartbeat",
                    new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch { /* silent fail */ }
        }

        private static string LoadOrCreateInstallId(string userDataPath)
        {
            string path = Path.Combine(userDataPath, InstallIdFile);
            try
            {
                if (File.Exists(path))
                {
                    string id = File.ReadAllText(path).Trim();
                    // A file that can't be read or doesn't hold a valid GUID falls through to a
                    // new ID.
                    if (Guid.TryParse(id, out _)) return id;
                }
            }
            catch { }

            string fresh = Guid.NewGuid().ToString();
            try
            {
                Directory.CreateDirectory(userDataPath);
                File.WriteAllText(path, fresh);
            }
            catch { }
            // If writing fails the new ID is still returned, so a different one is made on the
            // next launch.
            return fresh;
        }

        /// <summary>Compare local version to RemoteVersion.</summary>
        public static (bool available, string version, bool isMajor) CheckVersion()
        {
            if (string.IsNullOrEmpty(RemoteVersion))
                return (false, "", false);

            try
            {
                var local = new Version("0.7.0");
                var remote = new Version(RemoteVersion);
                // Compared against the built-in local version: a remote 0.7.3 is newer but not
                // major, 0.8.0 is major, and an unparseable string lands in the catch.
                if (remote <= local) return (false, RemoteVersion, false);
                bool major = remote.Major > local.Major || (remote.Major == local.Major && remote.Minor > local.Minor);
                return (true, RemoteVersion, major);
            }
            catch { return (false, "", false); }
        }
    }
}
