/*
 * Builds the ICE server list for a conference peer connection, along with a gathering timeout and
 * a one-line summary. STUN URLs come from an RCZ_ environment variable, then from app settings,
 * then from a built-in default. TURN URLs and credentials come only from process-wide in-memory
 * values that SetRuntimeTurnConfiguration stores and ClearRuntimeTurnConfiguration wipes. Load
 * reads both sources on each call, so a configuration built after the credentials change or expire
 * reflects the new state. URLs are filtered by scheme and by IsSafeIceUrl, and the combined list
 * is capped at eight entries.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using SIPSorcery.Net;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// ICE server configuration for conference peer connections.
    /// STUN servers come from settings; TURN servers only from the
    /// ephemeral credentials supplied by the server for the current session.
    /// </summary>
    public sealed class ReapersIceConfiguration
    {
        /// <summary>
        /// Guards the four runtime TURN fields below, which every caller in the process shares.
        /// </summary>
        private static readonly object RuntimeTurnSync = new object();
        private static string runtimeTurnUrls = "";
        private static string runtimeTurnUsername = "";
        private static string runtimeTurnCredential = "";
        private static DateTime runtimeTurnExpiresUtc = DateTime.MinValue;

        public IList<RTCIceServer> IceServers { get; private set; }
        public int GatheringTimeoutMilliseconds { get; private set; }
        public bool TurnConfigured { get; private set; }
        public string Summary { get; private set; }

        private ReapersIceConfiguration()
        {
            IceServers = new List<RTCIceServer>();
            GatheringTimeoutMilliseconds = 12000;
            Summary = "";
        }

        /// <summary>
        /// Accepts the server's ephemeral credentials for the active session only.
        /// Credentials are kept in memory only.
        /// </summary>
        public static void SetRuntimeTurnConfiguration(string urls, string username, string credential, DateTime expiresUtc)
        {
            // Rejects blank values and credentials that expire within the next minute. The same
            // one-minute margin is applied when they are read back, so credentials stop being used
            // a minute before they expire.
            if (string.IsNullOrWhiteSpace(urls) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(credential) ||
                expiresUtc <= DateTime.UtcNow.AddMinutes(1.0))
            {
                throw new ArgumentException("TURN configuration is incomplete or already expired.");
            }

            lock (RuntimeTurnSync)
            {
                runtimeTurnUrls = urls.Trim();
                runtimeTurnUsername = username.Trim();
                runtimeTurnCredential = credential.Trim();
                // Stored as UTC for the later comparison against DateTime.UtcNow.
                runtimeTurnExpiresUtc = expiresUtc.ToUniversalTime();
            }
            AppLogger.Info("Ephemeral TURN configuration accepted for the current secure server session.");
        }

        public static void ClearRuntimeTurnConfiguration()
        {
            lock (RuntimeTurnSync)
            {
                runtimeTurnUrls = "";
                runtimeTurnUsername = "";
                runtimeTurnCredential = "";
                runtimeTurnExpiresUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns false, with empty outputs, when nothing is stored, when a field is blank, or
        /// when the stored expiry is less than a minute away.
        /// </summary>
        private static bool TryGetRuntimeTurnConfiguration(out string urls, out string username, out string credential)
        {
            lock (RuntimeTurnSync)
            {
                if (runtimeTurnExpiresUtc <= DateTime.UtcNow.AddMinutes(1.0) ||
                    string.IsNullOrWhiteSpace(runtimeTurnUrls) ||
                    string.IsNullOrWhiteSpace(runtimeTurnUsername) ||
                    string.IsNullOrWhiteSpace(runtimeTurnCredential))
                {
                    urls = "";
                    username = "";
                    credential = "";
                    return false;
                }
                urls = runtimeTurnUrls;
                username = runtimeTurnUsername;
                credential = runtimeTurnCredential;
                return true;
            }
        }

        public static ReapersIceConfiguration Load()
        {
            ReapersIceConfiguration result = new ReapersIceConfiguration();

            // The setting holds STUN URLs separated by ';', ',' or line breaks; see SplitUrls.
            string stunUrls = ReadSetting("WebRtcStunUrls", "stun:stun.l.google.com:19302;stun:stun1.l.google.com:19302");
            AddStunServers(result.IceServers, stunUrls);

            string turnUrls;
            string turnUsername;
            string turnCredential;
            TryGetRuntimeTurnConfiguration(out turnUrls, out turnUsername, out turnCredential);

            if (!string.IsNullOrWhiteSpace(turnUrls) &&
                !string.IsNullOrWhiteSpace(turnUsername) &&
                !string.IsNullOrWhiteSpace(turnCredential))
            {
                // TurnConfigured is true only if at least one TURN URL survived filtering and the
                // shared eight-server cap. If eight STUN servers are already present, no TURN
                // server is added.
                int before = result.IceServers.Count;
                AddTurnServers(result.IceServers, turnUrls, turnUsername, turnCredential);
                result.TurnConfigured = result.IceServers.Count > before;
            }
            else if (!string.IsNullOrWhiteSpace(turnUrls))
            {
                AppLogger.Error("TURN URLs were configured without both a username and credential; TURN was disabled.");
            }

            if (int.TryParse(ReadSetting("WebRtcIceGatheringTimeoutMs", "12000"), out int timeout))
            {
                // Clamps the timeout to 4000..30000 ms: 50000 becomes 30000 and 1000 becomes 4000.
                // An unparsable value keeps the constructor's 12000.
                result.GatheringTimeoutMilliseconds = Math.Max(4000, Math.Min(30000, timeout));
            }

            // Fallback so the list is never empty, even when every configured STUN URL was
            // filtered out.
            if (result.IceServers.Count == 0)
            {
                result.IceServers.Add(new RTCIceServer { urls = "stun:stun.l.google.com:19302" });
            }

            result.Summary =
                "ICE servers=" + result.IceServers.Count.ToString() +
                " | TURN=" + (result.TurnConfigured ? "configured" : "not configured") +
                " | timeout=" + result.GatheringTimeoutMilliseconds.ToString() + "ms";
            return result;
        }

        /// <summary>
        /// Adds each stun: URL that passes IsSafeIceUrl and skips turn: entries. It stops once the
        /// shared list holds eight servers.
        /// </summary>
        private static void AddStunServers(IList<RTCIceServer> servers, string urls)
        {
            string[] parts = SplitUrls(urls);
            for (int i = 0; i < parts.Length && servers.Count < 8; i++)
            {
                string value = parts[i].Trim();
                if (!IsSafeIceUrl(value) || !value.StartsWith("stun:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                servers.Add(new RTCIceServer { urls = value });
            }
        }

        /// <summary>
        /// Adds turn: and turns: URLs with the shared username and credential, under the same
        /// eight-server cap as STUN.
        /// </summary>
        private static void AddTurnServers(IList<RTCIceServer> servers, string urls, string username, string credential)
        {
            string[] parts = SplitUrls(urls);
            for (int i = 0; i < parts.Length && servers.Count < 8; i++)
            {
                string value = parts[i].Trim();
                if (!IsSafeIceUrl(value))
                {
                    continue;
                }
                if (!value.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) &&
                    !value.StartsWith("turns:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                RTCIceServer server = new RTCIceServer
                {
                    urls = value,
                    username = username ?? "",
                    credential = credential ?? ""
                };
                servers.Add(server);
            }
        }

        private static string[] SplitUrls(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new string[0];
            }
            return value.Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Accepts a non-blank URL of up to 512 characters that contains no CR, LF, NUL, '|',
        /// '&lt;' or '&gt;'.
        /// </summary>
        private static bool IsSafeIceUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
            {
                return false;
            }
            return value.IndexOfAny(new[] { '\r', '\n', '\0', '|', '<', '>' }) < 0;
        }

        /// <summary>
        /// Maps a setting key to its environment variable. The two known keys have explicit names,
        /// and any other key becomes RCZ_ plus the upper-cased key; for example, Foo becomes
        /// RCZ_FOO.
        /// </summary>
        private static string GetEnvironmentKey(string key)
        {
            switch (key)
            {
                case "WebRtcStunUrls": return "RCZ_WEBRTC_STUN_URLS";
                case "WebRtcIceGatheringTimeoutMs": return "RCZ_WEBRTC_ICE_GATHERING_TIMEOUT_MS";
                default: return "RCZ_" + key.ToUpperInvariant();
            }
        }

        /// <summary>
        /// An environment variable wins over the app setting, which wins over the default. Values
        /// are trimmed, and any exception is logged and yields the default.
        /// </summary>
        private static string ReadSetting(string key, string defaultValue)
        {
            try
            {
                string environment = Environment.GetEnvironmentVariable(GetEnvironmentKey(key));
                if (!string.IsNullOrWhiteSpace(environment))
                {
                    return environment.Trim();
                }
                string value = ConfigurationManager.AppSettings[key];
                return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ReadSetting failed.", ex);
                return defaultValue;
            }
        }
    }
}
