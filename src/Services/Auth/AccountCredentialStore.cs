/*
 * Persists the remembered username and an optional sign-in token across runs. Preferences go
 * through VersionedSettingsStore into a JSON file in the user data folder, and the token goes into
 * a separate ProtectedTokenStore file, looked up by username and the current server address and
 * text port. Load first copies a token still held in the preference data (protected or legacy
 * plain) into the token store. It then returns only what the store gives back and rewrites the
 * three preference keys to match. Save and Purge keep both files in step. A static helper beside
 * the store records which agreement version was accepted, in a marker file under local application
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ObneBex.Services.Configuration;

namespace ObneBex.Services.Auth
{
    /// <summary>
    /// Strings start empty rather than null, so a fresh or fallback snapshot can be read without
    /// null checks.
    /// </summary>
    internal sealed class AccountCredentialSnapshot
    {
        public AccountCredentialSnapshot()
        {
            Username = "";
            Token = "";
            TokenExpiresUtc = "";
        }

        public bool RememberUsername { get; set; }
        public bool RememberToken { get; set; }
        public string Username { get; set; }
        public string Token { get; set; }
        public string TokenExpiresUtc { get; set; }
    }

    /// <summary>
    /// Owns local sign-in convenience state and its filesystem representation.
    /// </summary>
    internal sealed class AccountCredentialStore
    {
        /// <summary>
        /// Both cleaning delegates are optional; a null one becomes a trim that treats null as
        /// empty. The folder is required because every file path below is built from it.
        /// </summary>
        public AccountCredentialStore(
            string userDataFolder,
            Func<string, string> cleanDisplayText,
            Func<string, string> cleanSettingsValue)
        {
            if (string.IsNullOrWhiteSpace(userDataFolder))
            {
                throw new ArgumentException("User data folder is required.", "userDataFolder");
            }

            this.userDataFolder = userDataFolder;
            this.cleanDisplayText = cleanDisplayText ?? delegate(string value) { return (value ?? "").Trim(); };
            this.cleanSettingsValue = cleanSettingsValue ?? delegate(string value) { return (value ?? "").Trim(); };
        }

        public AccountCredentialSnapshot Load()
        {
            var snapshot = new AccountCredentialSnapshot();
            // Defaults when the settings hold no values: remember the username, do not remember a
            // token.
            snapshot.RememberUsername = true;
            snapshot.RememberToken = false;

            try
            {
                var settings = new VersionedSettingsStore();
                // Reads the JSON settings and also passes the older INI path beside the
                // application binaries; VersionedSettingsStore decides how the two sources are
                // combined.
                IDictionary<string, string> acc = settings.Load(
                    GetAccountLoginSettingsPath(),
                    GetLegacyAccountLoginSettingsPath());

                string value;
                if (acc.TryGetValue("RememberUsername", out value))
                {
                    // Any value other than "true" in some casing, including a garbled one, turns
                    // username remembering off.
                    snapshot.RememberUsername = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }

                if (acc.TryGetValue("Username", out value))
                {
                    // A stored username is dropped when RememberUsername is off. Every token step
                    // below needs a username, so this also disables token loading.
                    snapshot.Username = snapshot.RememberUsername ? cleanDisplayText(value) : "";
                }

                bool persistedRememberToken = false;
                if (acc.TryGetValue("RememberToken", out value))
                {
                    persistedRememberToken = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }

                string loadedToken = "";
                // A non-blank ProtectedToken wins; the plain "Token" key is read only when it is
                // missing. Neither key is read unless RememberToken was persisted as true.
                if (persistedRememberToken && acc.TryGetValue("ProtectedToken", out value) && !string.IsNullOrWhiteSpace(value))
                {
                    loadedToken = AuthService.Unprotect((value ?? string.Empty).Trim());
                }
                else if (persistedRememberToken && acc.TryGetValue("Token", out value))
                {
                    // Migration support for legacy plain-text tokens.
                    loadedToken = (value ?? string.Empty).Trim();
                }

                DateTime loadedExpiresUtc = DateTime.MinValue;
                if (acc.TryGetValue("TokenExpiresUtc", out value))
                {
                    // TryParse leaves MinValue when the expiry is missing or unparsable; MinValue
                    // is never later than now, so that token is not copied into the store.
                    DateTime.TryParse(value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out loadedExpiresUtc);
                }

                var tokenStore = new ProtectedTokenStore(GetProtectedTokenPath());
                // The token is copied into the store only when it is non-blank, unexpired and has
                // a username. For example, a token that expired yesterday is skipped, and only the
                // store's existing record, if any, can be returned.
                if (!string.IsNullOrWhiteSpace(loadedToken) &&
                    loadedExpiresUtc > DateTime.UtcNow &&
                    !string.IsNullOrWhiteSpace(snapshot.Username))
                {
                    tokenStore.Save(snapshot.Username, loadedToken, loadedExpiresUtc, GetCurrentServerIdentity());
                    SavePreferences(snapshot.Username, snapshot.RememberUsername, true);
                }

                // The lookup passes both the username and the current server identity, so the
                // result depends on the store matching both, not only the name.
                if (persistedRememberToken && !string.IsNullOrWhiteSpace(snapshot.Username))
                {
                    ProtectedTokenRecord record = tokenStore.Load(snapshot.Username, GetCurrentServerIdentity());
                    if (record != null)
                    {
                        snapshot.Token = record.Token;
                        // The expiry is returned as a UTC round-trip "o" string, the same form
                        // Save parses back.
                        snapshot.TokenExpiresUtc = record.ExpiresUtc
                            .ToUniversalTime()
                            .ToString("o", CultureInfo.InvariantCulture);
                        snapshot.RememberToken = true;
                    }
                }

                // Rewrites the preferences to match what was actually loaded: RememberToken stays
                // true only when the store returned a non-blank token.
                SavePreferences(snapshot.Username, snapshot.RememberUsername, snapshot.RememberToken && !string.IsNullOrWhiteSpace(snapshot.Token));
                // Legacy files are removed only after their contents have been read above.
                DeleteLegacyCredentialArtifacts();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account credential load failed.", ex);
                // Any failure throws away partial results and returns the same defaults as a fresh
                // load, instead of passing the exception on.
                snapshot = new AccountCredentialSnapshot();
                snapshot.RememberUsername = true;
                snapshot.RememberToken = false;
            }

            return snapshot;
        }

        public void Save(
            string username,
            string token,
            string tokenExpiresUtc,
            bool saveUsername,
            bool saveToken)
        {
            try
            {
                // Asking to save the token also keeps the account name, because the token store is
                // looked up by that name.
                bool rememberAccount = saveUsername || saveToken;
                string accountName = rememberAccount ? cleanSettingsValue(username) : "";
                DateTime expires;
                // Parses the expiry as UTC; an unparsable value makes hasExpiry false, which stops
                // the token from being stored.
                bool hasExpiry = DateTime.TryParse(tokenExpiresUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires);
                // The token is kept only if it was requested, is non-blank, has a parsed expiry
                // still in the future and has a non-blank cleaned username. If any condition
                // fails, the store is cleared instead.
                bool rememberToken = saveToken && !string.IsNullOrWhiteSpace(token) && hasExpiry &&
                    expires > DateTime.UtcNow && !string.IsNullOrWhiteSpace(accountName);

                var tokenStore = new ProtectedTokenStore(GetProtectedTokenPath());
                if (rememberToken)
                {
                    // The store's own result replaces the flag, so the preferences never claim a
                    // remembered token that the store did not accept.
                    rememberToken = tokenStore.Save(accountName, token, expires, GetCurrentServerIdentity());
                }
                else
                {
                    // Clearing on every path that does not remember a token means unticking the
                    // option, or passing an expired token, removes a previously saved one.
                    tokenStore.Clear();
                }

                SavePreferences(accountName, rememberAccount, rememberToken);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; callers get no signal that saving failed.
                AppLogger.Error("Account credential save failed.", ex);
            }
        }

        public void Purge()
        {
            try
            {
                // Clears the token store first, then deletes the settings file and its .bak, .tmp
                // and .old siblings one by one, so one failed deletion does not stop the rest.
                new ProtectedTokenStore(GetProtectedTokenPath()).Clear();
                string settingsPath = GetAccountLoginSettingsPath();
                string[] paths = new string[]
                {
                    settingsPath,
                    settingsPath + ".bak",
                    settingsPath + ".tmp",
                    settingsPath + ".old"
                };

                for (int i = 0; i < paths.Length; i++)
                {
                    DeleteFileBestEffort(paths[i]);
                }

                DeleteLegacyCredentialArtifacts();
                AppLogger.Info("Local account credential artifacts were purged.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account credential purge failed.", ex);
            }
        }

        private static void DeleteFileBestEffort(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return;
                }

                // Resets the attributes first, because File.Delete fails on a read-only file.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (IOException ex)
            {
                AppLogger.Error("Credential artifact deletion failed.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLogger.Error("Credential artifact deletion was denied.", ex);
            }
        }

        private string GetAccountLoginSettingsPath()
        {
            return Path.Combine(userDataFolder, "account-settings.json");
        }

        private string GetLegacyAccountLoginSettingsPath()
        {
            // The legacy INI file sits beside the application binaries, not in the user data
            // folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account_login_settings.ini");
        }

        private string GetProtectedTokenPath()
        {
            return Path.Combine(userDataFolder, "auth.dat");
        }

        /// <summary>
        /// Identity is "address:port" using the text port, e.g. address A with text port 5000 gives
        /// "A:5000"; a port change yields a different identity.
        /// </summary>
        private static string GetCurrentServerIdentity()
        {
            EndpointConfigurationService endpoint = EndpointConfigurationService.Current;
            return endpoint.ServerAddress + ":" + endpoint.TextPort.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes three keys, with the flags as lowercase "true"/"false". The username is written
        /// as empty when saveUsername is false.
        /// </summary>
        private void SavePreferences(string username, bool saveUsername, bool rememberToken)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "RememberUsername", saveUsername.ToString().ToLowerInvariant() },
                { "RememberToken", rememberToken.ToString().ToLowerInvariant() },
                { "Username", saveUsername ? cleanSettingsValue(username) : "" }
            };

            new VersionedSettingsStore().Save(GetAccountLoginSettingsPath(), values);
        }

        /// <summary>
        /// One try wraps the whole loop, so the first deletion that throws skips the remaining
        /// legacy paths, and the failure is logged once.
        /// </summary>
        private void DeleteLegacyCredentialArtifacts()
        {
            try
            {
                string legacy = GetLegacyAccountLoginSettingsPath();
                string[] paths = new string[]
                {
                    legacy,
                    legacy + ".migrated-v2.bak",
                    legacy + ".bak",
                    legacy + ".tmp"
                };

                for (int i = 0; i < paths.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(paths[i]) && File.Exists(paths[i]))
                    {
                        File.Delete(paths[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Legacy account credential cleanup failed.", ex);
            }
        }

        private readonly string userDataFolder;
        private readonly Func<string, string> cleanDisplayText;
        private readonly Func<string, string> cleanSettingsValue;
    }

    /// <summary>
    /// Records agreement acceptance per Windows user in a small key=value text file under local
    /// application data, separate from any account.
    /// </summary>
    internal static class AccountAgreementAcceptanceStore
    {
        private const string MarkerFileName = "account-user-agreement.accepted";

        public const string CurrentVersion = "2026-08-20.1";

        private static string GetMarkerPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "Reapers Chat Zone", "Agreements", MarkerFileName);
        }

        /// <summary>
        /// Only the first line starting with "Version=" counts: its trimmed value must equal
        /// requiredVersion exactly, with case. A missing file, no such line or a read error all
        /// give false.
        /// </summary>
        public static bool IsAccepted(string requiredVersion)
        {
            if (string.IsNullOrWhiteSpace(requiredVersion))
            {
                return false;
            }

            try
            {
                string path = GetMarkerPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                string[] lines = File.ReadAllLines(path);
                foreach (string rawLine in lines)
                {
                    string line = rawLine ?? string.Empty;
                    if (line.StartsWith("Version=", StringComparison.OrdinalIgnoreCase))
                    {
                        string recorded = line.Substring("Version=".Length).Trim();
                        return string.Equals(recorded, requiredVersion, StringComparison.Ordinal);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account agreement acceptance marker could not be read.", ex);
            }

            return false;
        }

        /// <summary>
        /// Overwrites the marker, then reads it back through IsAccepted, so true means the file on
        /// disk now reports the version.
        /// </summary>
        public static bool TryRecordAcceptance(string version, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(version))
            {
                errorMessage = "The agreement version is unavailable.";
                return false;
            }

            try
            {
                string path = GetMarkerPath();
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string content =
                    "Product=Reapers Chat Zone" + Environment.NewLine +
                    "Version=" + version.Trim() + Environment.NewLine +
                    "AcceptedUtc=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine;
                File.WriteAllText(path, content);
                return IsAccepted(version);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account agreement acceptance marker could not be saved.", ex);
                errorMessage = "Reapers Chat Zone could not save the agreement acceptance on this computer.";
                return false;
            }
        }
    }
}
