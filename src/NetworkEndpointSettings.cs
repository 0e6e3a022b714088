/*
 * Resolves the client's server host, TLS name, text/voice/file ports and file-service URLs once
 * per process, on the first read of Current. Load reads the ini files into one dictionary, then
 * resolves each setting through ReadValue, which tries an environment variable, the ini values,
 * App.config AppSettings and a default, in that order. Each typed reader validates the result and
 * falls back to its default on bad input. The upload and update URLs are derived from the resolved
 * file-server base, so that base must be set first. The candidate methods then expand a URL into
 * an HTTPS-first list, adding plain HTTP variants only when the fallback flag is on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace ObneBex
{
    /// <summary>
    /// Centralized endpoint configuration.
    ///
    /// Precedence:
    ///   1. Environment variable, honored only when developer overrides are enabled.
    ///   2. network_endpoints.ini (developer folders first, then next to the executable).
    ///   3. App.config AppSettings.
    ///   4. Hard-coded production defaults.
    ///
    /// Keeping the server host and low-level service ports here makes endpoint
    /// changes deterministic on fresh clients that download the application bundle.
    /// </summary>
    internal sealed class NetworkEndpointSettings
    {
        private const string IniFileName = "network_endpoints.ini";

        /// <summary>
        /// Backed by a Lazy using ExecutionAndPublication, so concurrent first callers share a
        /// single Load run and then the same instance. Properties have private setters and are
        /// assigned only inside Load.
        /// </summary>
        public static NetworkEndpointSettings Current
        {
            get { return LazyCurrent.Value; }
        }

        public string ServerAddress { get; private set; }

        public int TextPort { get; private set; }
        public string TextTlsServerName { get; private set; }
        public int VoicePort { get; private set; }
        public int FilePort { get; private set; }

        public string FileServerBaseUrl { get; private set; }
        public string FileUploadUrl { get; private set; }
        public string UpdateManifestUrl { get; private set; }

        private NetworkEndpointSettings()
        {
        }

        // Developer-only endpoint switch. Without it, environment variables and
        // the per-user and machine-wide ini files are ignored; the packaged
        // network_endpoints.ini and AppSettings still apply.
        private const string DeveloperOverrideSwitch = "RCZ_ALLOW_ENDPOINT_OVERRIDES";
        /// <summary>
        /// Evaluated once when the type initializes, so changing the environment variable later in
        /// the process has no effect.
        /// </summary>
        private static readonly bool DeveloperEndpointOverridesEnabled = IsDeveloperEndpointOverrideEnabled();

        public IEnumerable<string> GetFileUploadUrlCandidates()
        {
            return BuildSecureFirstCandidates(FileUploadUrl, "/upload");
        }

        public IEnumerable<string> GetUpdateManifestUrlCandidates()
        {
            return BuildSecureFirstCandidates(UpdateManifestUrl, "/downloads/update.json");
        }

        private IEnumerable<string> BuildSecureFirstCandidates(string configuredUrl, string defaultPath)
        {
            List<string> candidates = new List<string>();

            // A configured value that is not an absolute http or https URL adds nothing, which
            // triggers the derived candidate below.
            AddSecurePreferredCandidate(candidates, configuredUrl);

            if (candidates.Count == 0)
            {
                string baseUrl = string.IsNullOrWhiteSpace(FileServerBaseUrl) ? "https://chat-server.example" : FileServerBaseUrl.Trim();
                string derived = baseUrl.TrimEnd('/') + defaultPath;
                AddSecurePreferredCandidate(candidates, derived);
            }

            // Last-resort hardcoded fallbacks
            if (candidates.Count == 0)
            {
                AddSecurePreferredCandidate(candidates, "https://chat-server.example".TrimEnd('/') + defaultPath);
            }

            // Keep secure endpoints first so normal startup does not have to
            // wait on block-prone legacy candidates.
            candidates.Sort(delegate (string left, string right)
            {
                bool leftSecure = left.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                bool rightSecure = right.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                if (leftSecure == rightSecure) return 0;
                return leftSecure ? -1 : 1;
            });

            return candidates;
        }

        private void AddSecurePreferredCandidate(List<string> candidates, string value)
        {
            Uri uri;
            // Strings that don't parse as absolute URIs, including null, are skipped without
            // logging.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return;

            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                AddUniqueUrl(candidates, uri.AbsoluteUri);

                if (AllowInsecureHttpFallback)
                {
                    UriBuilder httpBuilder = new UriBuilder(uri)
                    {
                        Scheme = Uri.UriSchemeHttp,
                        Port = uri.IsDefaultPort ? -1 : uri.Port
                    };

                    AddUniqueUrl(candidates, httpBuilder.Uri.AbsoluteUri);
                }

                return;
            }

            // Schemes other than http and https, such as ftp, add no candidate.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            UriBuilder httpsBuilder = new UriBuilder(uri)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = uri.IsDefaultPort ? -1 : uri.Port
            };

            AddUniqueUrl(candidates, httpsBuilder.Uri.AbsoluteUri);

            if (AllowInsecureHttpFallback)
            {
                AddUniqueUrl(candidates, uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Rejects blank, unparsable and non-http(s) values and stores the normalized AbsoluteUri,
        /// so inputs that differ only in case or in how the URI parser normalizes them are listed
        /// once.
        /// </summary>
        private static void AddUniqueUrl(List<string> values, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) return;

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string normalized = uri.AbsoluteUri;
            foreach (string existing in values)
            {
                if (string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)) return;
            }

            values.Add(normalized);
        }

        /// <summary>
        /// Read by AddSecurePreferredCandidate, so it must be assigned before any candidate list is
        /// built. Load sets it from configuration, defaulting to false.
        /// </summary>
        public bool AllowInsecureHttpFallback { get; private set; }

        private static NetworkEndpointSettings Load()
        {
            // All ini files are read up front, so each setting below sees the same merged
            // dictionary.
            Dictionary<string, string> ini = ReadIni();

            NetworkEndpointSettings settings = new NetworkEndpointSettings();

            settings.ServerAddress = ReadServerAddress(
                "RCZ_SERVER_ADDRESS",
                "ServerAddress",
                ini,
                "chat-server.example");

            settings.TextPort = ReadPort(
                "RCZ_TEXT_PORT",
                "TextPort",
                ini,
                12345);

            settings.TextTlsServerName = ReadServerAddress(
                "RCZ_TEXT_TLS_SERVER_NAME",
                "TextTlsServerName",
                ini,
                "chat-server.example");

            settings.VoicePort = ReadPort(
                "RCZ_VOICE_PORT",
                "VoicePort",
                ini,
                12346);

            settings.FilePort = ReadPort(
                "RCZ_FILE_PORT",
                "FilePort",
                ini,
                12347);

            const string DefaultFileServerBaseUrl = "https://chat-server.example";

            // The base URL is resolved first because the upload and manifest defaults and
            // replacements below are built from it.
            settings.FileServerBaseUrl = MigrateLegacyProductionFileEndpoint(
                ReadWebUrl(
                    "RCZ_FILE_SERVER_BASE_URL",
                    "FileServerBaseUrl",
                    ini,
                    DefaultFileServerBaseUrl),
                "https://203.0.113.10:12347",
                DefaultFileServerBaseUrl);

            settings.FileUploadUrl = MigrateLegacyProductionFileEndpoint(
                ReadWebUrl(
                    "RCZ_FILE_UPLOAD_URL",
                    "FileUploadUrl",
                    ini,
                    settings.FileServerBaseUrl.TrimEnd('/') + "/upload"),
                "https://203.0.113.10:12347/upload",
                settings.FileServerBaseUrl.TrimEnd('/') + "/upload");

            settings.UpdateManifestUrl = MigrateLegacyProductionFileEndpoint(
                ReadWebUrl(
                    "RCZ_UPDATE_MANIFEST_URL",
                    "UpdateManifestUrl",
                    ini,
                    settings.FileServerBaseUrl.TrimEnd('/') + "/downloads/update.json"),
                "https://203.0.113.10:12347/files/update.json",
                settings.FileServerBaseUrl.TrimEnd('/') + "/downloads/update.json");

            settings.AllowInsecureHttpFallback = ReadBoolean(
                "RCZ_ALLOW_INSECURE_HTTP_FALLBACK",
                "AllowInsecureHttpFallback",
                ini,
                false);

            // Only URL schemes are logged for the upload and update endpoints, via GetScheme; the
            // host and port values are logged in full.
            AppLogger.Info(
                "Network endpoint mode: "
                + (DeveloperEndpointOverridesEnabled
                    ? "explicit developer overrides enabled"
                    : "locked packaged production")
                + ".");

            AppLogger.Info(
                "Network endpoints loaded. Server=" + settings.ServerAddress +
                ", TextPort=" + settings.TextPort +
                ", TextTLS=" + settings.TextTlsServerName +
                ", VoicePort=" + settings.VoicePort +
                ", FilePort=" + settings.FilePort +
                ", UploadScheme=" + GetScheme(settings.FileUploadUrl) +
                ", UpdateScheme=" + GetScheme(settings.UpdateManifestUrl) +
                ", HttpFallback=" + settings.AllowInsecureHttpFallback + ".");

            return settings;
        }

        /// <summary>
        /// Comparison ignores case and trailing slashes. Because ReadWebUrl already strips a
        /// trailing slash, a configured value equal to the legacy string with or without "/" is
        /// replaced. Null on either side is treated as empty.
        /// </summary>
        private static string MigrateLegacyProductionFileEndpoint(
            string configured,
            string legacy,
            string replacement)
        {
            if (string.Equals(
                (configured ?? string.Empty).TrimEnd('/'),
                (legacy ?? string.Empty).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Info("Migrated legacy direct file-service endpoint to the production HTTPS gateway.");
                return replacement;
            }

            return configured;
        }

        private static string GetScheme(string value)
        {
            Uri uri;
            // Returns "invalid" for null or unparsable values so the log line never throws.
            return Uri.TryCreate(value, UriKind.Absolute, out uri) ? uri.Scheme : "invalid";
        }

        private static Dictionary<string, string> ReadIni()
        {
            // Keys match case-insensitively, so "textport" and "TextPort" are the same setting.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Files are read in candidate order and the first value seen for a key wins, so
            // earlier paths take precedence over the packaged file next to the executable.
            foreach (string path in GetIniCandidatePaths())
            {
                try
                {
                    if (!File.Exists(path)) continue;

                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = (raw ?? string.Empty).Trim();
                        if (line.Length == 0) continue;
                        // Section headers are skipped and not tracked, so keys from every section
                        // land in one flat namespace.
                        if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("[")) continue;

                        int separator = line.IndexOf('=');
                        // Lines without "=" or starting with "=" (empty key) are ignored.
                        if (separator <= 0) continue;

                        string key = line.Substring(0, separator).Trim();
                        string value = line.Substring(separator + 1).Trim();

                        // Within a single file the first occurrence of a key also wins; later
                        // duplicates are dropped.
                        if (key.Length > 0 && !values.ContainsKey(key))
                        {
                            values[key] = value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one file is logged and the loop moves to the next; keys already
                    // read from the failing file stay in the dictionary.
                    AppLogger.Error("NetworkEndpointSettings.ReadIni failed for a deployment configuration file.", ex);
                }
            }


            return values;
        }

        private static IEnumerable<string> GetIniCandidatePaths()
        {
            // The per-user and machine-wide paths are yielded only with developer overrides on,
            // and ahead of the packaged file so they outrank it.
            if (DeveloperEndpointOverridesEnabled)
            {
                string roamingDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(roamingDir))
                {
                    yield return Path.Combine(roamingDir, "CyveVik", IniFileName);
                }

                string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(programDataDir))
                {
                    yield return Path.Combine(programDataDir, "CyveVik", IniFileName);
                }
            }

            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IniFileName);
        }

        private static bool IsDeveloperEndpointOverrideEnabled()
        {
            string switchValue = Environment.GetEnvironmentVariable(DeveloperOverrideSwitch);
            bool enabled;
            // Only a value that bool.TryParse accepts as true enables overrides, e.g. "true" or "
            // TRUE "; "1" or "yes" leave them off.
            return !string.IsNullOrWhiteSpace(switchValue)
                && bool.TryParse(switchValue.Trim(), out enabled)
                && enabled;
        }

        private static string ReadServerAddress(
            string environmentKey,
            string configKey,
            Dictionary<string, string> ini,
            string fallback)
        {
            string raw = ReadValue(environmentKey, configKey, ini, fallback);
            string value = (raw ?? string.Empty).Trim();

            IPAddress ignored;
            // Empty input gives UriHostNameType.Unknown and fails IPAddress.TryParse, so a blank
            // value reaches the fallback.
            UriHostNameType hostType = Uri.CheckHostName(value);
            bool validHost = hostType == UriHostNameType.Dns
                || hostType == UriHostNameType.IPv4
                || hostType == UriHostNameType.IPv6
                || IPAddress.TryParse(value, out ignored);

            // 253 is the maximum DNS name length; the character check rejects values carrying a
            // path, credentials, query or line breaks.
            if (validHost && value.Length <= 253 && value.IndexOfAny(new[] { '/', '\\', '@', '#', '?', '|', '\r', '\n', '\0' }) < 0)
            {
                return value;
            }

            AppLogger.Error("Invalid server address configured for " + configKey + ". Using the packaged production default.");
            // The fallback is returned without being validated.
            return fallback;
        }

        private static string ReadValue(
            string environmentKey,
            string configKey,
            Dictionary<string, string> ini,
            string fallback)
        {
            // Environment values are consulted only in developer mode; otherwise the ini and
            // AppSettings values decide.
            if (DeveloperEndpointOverridesEnabled)
            {
                string env = Environment.GetEnvironmentVariable(environmentKey);
                if (!string.IsNullOrWhiteSpace(env))
                {
                    return env.Trim();
                }
            }

            string iniValue;
            // Whitespace-only ini entries count as absent and fall through to AppSettings.
            if (ini.TryGetValue(configKey, out iniValue) && !string.IsNullOrWhiteSpace(iniValue))
            {
                return iniValue.Trim();
            }

            try
            {
                string appValue = ConfigurationManager.AppSettings[configKey];
                if (!string.IsNullOrWhiteSpace(appValue))
                {
                    return appValue.Trim();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("NetworkEndpointSettings.ReadValue failed for " + configKey + ".", ex);
            }

            return fallback;
        }

        private static int ReadPort(
            string environmentKey,
            string configKey,
            Dictionary<string, string> ini,
            int fallback)
        {
            string raw = ReadValue(environmentKey, configKey, ini, fallback.ToString(CultureInfo.InvariantCulture));

            int parsed;
            // Port 0, negatives and values above 65535 are rejected; e.g. "70000" logs an error
            // and returns the default.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) &&
                parsed >= 1 &&
                parsed <= 65535)
            {
                return parsed;
            }

            AppLogger.Error("Invalid network port configured for " + configKey + ": " + raw + ". Using " + fallback + ".");
            return fallback;
        }

        private static bool ReadBoolean(
            string environmentKey,
            string configKey,
            Dictionary<string, string> ini,
            bool fallback)
        {
            // bool.ToString yields "True" or "False", which TryParse accepts, so the default path
            // parses cleanly. Unparsable input returns the default silently, without logging.
            string raw = ReadValue(environmentKey, configKey, ini, fallback.ToString());

            bool parsed;
            if (bool.TryParse(raw, out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        private static string ReadWebUrl(
            string environmentKey,
            string configKey,
            Dictionary<string, string> ini,
            string fallback)
        {
            string raw = ReadValue(environmentKey, configKey, ini, fallback);
            Uri parsed;

            // Accepts only absolute http/https URLs with a host, no user info, no fragment, a port
            // in range and at most 2048 characters; a null raw fails TryCreate before Length is
            // read.
            if (Uri.TryCreate(raw, UriKind.Absolute, out parsed) &&
                (string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) &&
                string.IsNullOrEmpty(parsed.UserInfo) &&
                string.IsNullOrEmpty(parsed.Fragment) &&
                !string.IsNullOrWhiteSpace(parsed.Host) &&
                parsed.Port >= 1 &&
                parsed.Port <= 65535 &&
                raw.Length <= 2048)
            {
                return parsed.AbsoluteUri.TrimEnd('/');
            }

            AppLogger.Error("Invalid web endpoint configured for " + configKey + ": " + raw + ". Using secure default.");
            return fallback;
        }

        /// <summary>
        /// Load runs on first access of Current, after static field initialization, so
        /// DeveloperEndpointOverridesEnabled is already set when Load reads it.
        /// </summary>
        private static readonly Lazy<NetworkEndpointSettings> LazyCurrent =
            new Lazy<NetworkEndpointSettings>(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    }
}
