/*
 * Maintains a catalog of downloadable particle presets. A line-based manifest and PNG images are
 * fetched from a file server, checked, cached on disk and turned into
 * CustomParticlePresetDefinition objects held in customParticlePresetDefinitions. A refresh
 * downloads the manifest and fetches every image whose cached copy is missing or fails its SHA-256
 * check. It commits the images before the manifest, then applies the catalog, and on any failure
 * it falls back to the cached manifest. Loading from cache keeps only presets whose cached images
 * match their hashes. Applying a catalog prunes active and selected ids that no longer exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Number of presets in the catalog currently applied.
        /// </summary>
        private int CustomParticlePresetCount { get { return customParticlePresetDefinitions.Count; } }

        /// <summary>
        /// The cache sits under local application data, or under the application's base folder when
        /// that path comes back empty.
        /// </summary>
        private static string GetCustomParticleCloudCacheFolder()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) local = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(local, "Reapers Chat Zone", "ParticlePresetCloud", "v1");
        }
        private static string GetCustomParticleCloudManifestCachePath() { return Path.Combine(GetCustomParticleCloudCacheFolder(), "manifest.rcz"); }
        /// <summary>
        /// Uses the configured file server base, or a fixed default host when none is set. The
        /// trailing slash is trimmed first, so a base written with or without a final slash yields
        /// exactly one slash before particle-presets/.
        /// </summary>
        private static string GetCustomParticleCloudBaseUrl()
        {
            string host = NetworkEndpointSettings.Current.FileServerBaseUrl;
            if (string.IsNullOrWhiteSpace(host)) host = "https://presets-host.example";
            return host.TrimEnd('/') + "/particle-presets/";
        }
        /// <summary>
        /// Accepts only 1 to 80 characters of Unicode letters or digits, hyphen, underscore and
        /// dot. Ids and file names from the manifest become local file names and URL segments, so
        /// this excludes slashes, backslashes and colons.
        /// </summary>
        private static bool IsSafeCustomParticleCloudToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.') return false;
            }
            return true;
        }
        /// <summary>
        /// Decoding runs after the line is split on '|', so an encoded %7C inside a field ends up
        /// as a literal pipe. A null field becomes empty, and any exception also yields an empty
        /// string.
        /// </summary>
        private static string DecodeCloudField(string value)
        {
            try { return Uri.UnescapeDataString(value ?? string.Empty); }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Uses the invariant culture, so "0.5" parses the same under every locale. Unparseable or
        /// missing text returns the caller's fallback: "abc" in the wind strength field gives 0.20.
        /// </summary>
        private static double ParseCloudDouble(string value, double fallback)
        {
            double parsed;
            return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }
        private static int ParseCloudInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }
        /// <summary>
        /// Returns the hash as 64 uppercase hex digits with no separators, the same form the parser
        /// stores. Callers still compare ignoring case.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
        /// <summary>
        /// Expects a header line starting with RCZ-PARTICLE-PRESET-CLOUD|1|, followed by PRESET
        /// lines of at least 25 pipe-separated fields; blank lines and lines starting with # are
        /// skipped. A line is dropped when its id or file name fails the token check, the file is
        /// not a .png, the hash is not 64 hex digits, or the id repeats ignoring case. Parsing
        /// stops after CustomParticleCloudMaxPresets presets. Bad input of any kind yields an empty
        /// list, never null.
        /// </summary>
        private static List<CustomParticlePresetDefinition> ParseCustomParticleCloudManifest(string text, string cacheFolder)
        {
            List<CustomParticlePresetDefinition> result = new List<CustomParticlePresetDefinition>();
            if (string.IsNullOrWhiteSpace(text) || text.Length > CustomParticleCloudManifestMaxBytes) return result;
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("RCZ-PARTICLE-PRESET-CLOUD|1|", StringComparison.Ordinal)) return result;
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length && result.Count < CustomParticleCloudMaxPresets; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] p = line.Split('|');
                // Field order: 0 tag, 1 id, 2 name, 3 category, 4 description, 5 file name, 6
                // hash, 7 to 10 modes, 11 to 22 numbers, and 23 and 24 tints. Fields beyond index
                // 24 are ignored.
                if (p.Length < 25 || !string.Equals(p[0], "PRESET", StringComparison.Ordinal)) continue;
                string id = DecodeCloudField(p[1]).Trim();
                string fileName = DecodeCloudField(p[5]).Trim();
                // Upper-casing lets a lowercase hash pass the A-F check in RegexIsHex.
                string sha = p[6].Trim().ToUpperInvariant();
                if (!IsSafeCustomParticleCloudToken(id) || !IsSafeCustomParticleCloudToken(fileName) || !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                if (sha.Length != 64 || !RegexIsHex(sha) || ids.Contains(id)) continue;
                ids.Add(id);
                CustomParticlePresetDefinition preset = new CustomParticlePresetDefinition
                {
                    Id = id,
                    Name = DecodeCloudField(p[2]).Trim(),
                    Category = DecodeCloudField(p[3]).Trim(),
                    Description = DecodeCloudField(p[4]).Trim(),
                    FileName = fileName,
                    Sha256 = sha,
                    FlowMode = DecodeCloudField(p[7]),
                    DriftMode = DecodeCloudField(p[8]),
                    SpawnPattern = DecodeCloudField(p[9]),
                    FadeMode = DecodeCloudField(p[10]),
                    WindStrength = ParseCloudDouble(p[11], 0.20),
                    GravityStrength = ParseCloudDouble(p[12], 0.0),
                    TurbulenceStrength = ParseCloudDouble(p[13], 0.25),
                    SpinRate = ParseCloudDouble(p[14], 20.0),
                    SpeedVariation = ParseCloudDouble(p[15], 0.18),
                    SizeVariation = ParseCloudDouble(p[16], 0.20),
                    LifetimeMultiplier = ParseCloudDouble(p[17], 1.0),
                    AmountLimit = ParseCloudInt(p[18], 45),
                    DensityMultiplier = ParseCloudDouble(p[19], 0.8),
                    SpeedMultiplier = ParseCloudDouble(p[20], 0.8),
                    OpacityMultiplier = ParseCloudDouble(p[21], 0.9),
                    SizeMultiplier = ParseCloudDouble(p[22], 1.0),
                    TintHex = DecodeCloudField(p[23]),
                    SecondaryTintHex = DecodeCloudField(p[24]),
                    CachedImagePath = Path.Combine(cacheFolder, "preset_" + id + ".png")
                };
                // A missing name falls back to the file name with underscores turned into spaces:
                // ember_swirl.png becomes "ember swirl".
                if (string.IsNullOrWhiteSpace(preset.Name)) preset.Name = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');
                if (string.IsNullOrWhiteSpace(preset.Category)) preset.Category = "RCZ CLOUD";
                result.Add(preset);
            }
            return result;
        }
        /// <summary>
        /// A plain character loop in which only 0-9 and uppercase A-F pass, so input must be
        /// upper-cased first. An empty string returns true; the caller's length check of 64
        /// excludes that case.
        /// </summary>
        private static bool RegexIsHex(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'F')) return false;
            }
            return true;
        }
        /// <summary>
        /// Separates a legitimately empty catalog, meaning a valid header followed only by blank or
        /// comment lines, from one whose preset lines were all rejected. Only the first kind may
        /// replace the current catalog with nothing.
        /// </summary>
        private static bool IsValidEmptyCustomParticleCloudManifest(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > CustomParticleCloudManifestMaxBytes) return false;
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("RCZ-PARTICLE-PRESET-CLOUD|1|", StringComparison.Ordinal)) return false;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the catalog from the cached manifest without network access. A preset whose
        /// preset_&lt;id&gt;.png is missing is recovered from a file in the cache folder named by
        /// its FileName, provided that file's hash matches. Presets still lacking a verified image
        /// are then dropped. If none remain and the manifest was not a valid empty one, the current
        /// catalog is left untouched and false is returned. Errors become a status message, not an
        /// exception.
        /// </summary>
        private bool TryLoadCustomParticleCloudFromCache(out string status)
        {
            status = string.Empty;
            try
            {
                string manifestPath = GetCustomParticleCloudManifestCachePath();
                if (!File.Exists(manifestPath)) { status = "No cached cloud preset catalog yet."; return false; }
                string text = File.ReadAllText(manifestPath, Encoding.UTF8);
                string cacheFolder = GetCustomParticleCloudCacheFolder();
                List<CustomParticlePresetDefinition> parsed = ParseCustomParticleCloudManifest(text, cacheFolder);
                for (int i = 0; i < parsed.Count; i++)
                {
                    CustomParticlePresetDefinition p = parsed[i];
                    if (p == null || File.Exists(p.CachedImagePath)) continue;
                    string legacyPath = Path.Combine(cacheFolder, p.FileName);
                    if (!string.Equals(legacyPath, p.CachedImagePath, StringComparison.OrdinalIgnoreCase) && File.Exists(legacyPath) && string.Equals(ComputeFileSha256(legacyPath), p.Sha256, StringComparison.OrdinalIgnoreCase))
                        File.Copy(legacyPath, p.CachedImagePath, true);
                }
                // Computed before pruning, so a valid empty manifest still applies, while a
                // non-empty manifest that loses all its images does not.
                bool validEmptyCatalog = parsed.Count == 0 && IsValidEmptyCustomParticleCloudManifest(text);
                if (parsed.Count == 0 && !validEmptyCatalog) { status = "Cached cloud manifest contains no valid presets."; return false; }
                parsed.RemoveAll(delegate(CustomParticlePresetDefinition p)
                {
                    return !File.Exists(p.CachedImagePath) || !string.Equals(ComputeFileSha256(p.CachedImagePath), p.Sha256, StringComparison.OrdinalIgnoreCase);
                });
                if (parsed.Count == 0 && !validEmptyCatalog)
                {
                    status = "Cached cloud catalog has no verified preset images; the current live catalog was preserved.";
                    return false;
                }
                ApplyCustomParticleCloudCatalog(parsed);
                status = parsed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cloud preset(s) loaded from cache.";
                return true;
            }
            catch (Exception ex) { status = "Cloud cache load failed: " + ex.Message; return false; }
        }
        /// <summary>
        /// Runs the cache load at most once. The loading flag blocks re-entry during the call, and
        /// the loaded flag is set even when the load fails, so this method never retries it.
        /// </summary>
        private void EnsureCustomParticleCloudLoaded()
        {
            if (customParticleCloudLoaded || customParticleCloudLoading) return;
            customParticleCloudLoading = true;
            try { string cacheStatus; TryLoadCustomParticleCloudFromCache(out cacheStatus); customParticleCloudLoaded = true; customParticleCloudStatus = cacheStatus; }
            finally { customParticleCloudLoading = false; }
        }
        /// <summary>
        /// Replaces the catalog wholesale and removes active ids that are no longer present. When
        /// the selection is blank or points at a removed id, it moves to the first preset, or
        /// becomes empty when there is none. The renderer is then reconfigured.
        /// </summary>
        private void ApplyCustomParticleCloudCatalog(List<CustomParticlePresetDefinition> parsed)
        {
            customParticlePresetDefinitions.Clear();
            if (parsed != null) customParticlePresetDefinitions.AddRange(parsed);
            HashSet<string> valid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < customParticlePresetDefinitions.Count; i++) valid.Add(customParticlePresetDefinitions[i].Id);
            customParticlePresetActiveIds.RemoveWhere(delegate(string id) { return !valid.Contains(id); });
            if (string.IsNullOrWhiteSpace(customParticleCloudSelectedId) || !valid.Contains(customParticleCloudSelectedId))
                customParticleCloudSelectedId = customParticlePresetDefinitions.Count > 0 ? customParticlePresetDefinitions[0].Id : string.Empty;
            customParticleCloudLoaded = true;
            ConfigureProfessionalFxRenderer();
        }
        /// <summary>
        /// Only one refresh runs at a time, guarded by customParticleCloudRefreshing. The manifest
        /// is written only after every image is verified and stored, so the cached manifest is
        /// replaced only by one whose images are all present. Any failure, including one bad image,
        /// aborts the refresh, reloads from cache and returns a status containing the exception
        /// message.
        /// </summary>
        private async System.Threading.Tasks.Task<string> RefreshCustomParticlePresetCloudAsync()
        {
            if (customParticleCloudRefreshing) return "Cloud preset refresh is already running.";
            customParticleCloudRefreshing = true;
            try
            {
                string folder = GetCustomParticleCloudCacheFolder();
                Directory.CreateDirectory(folder);
                string baseUrl = GetCustomParticleCloudBaseUrl();
                byte[] manifestBytes;
                using (WebClient web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The no-cache header requests a fresh manifest. The size limit is checked
                    // only after the whole download completes.
                    manifestBytes = await web.DownloadDataTaskAsync(new Uri(baseUrl + "manifest.rcz"));
                }
                if (manifestBytes == null || manifestBytes.Length == 0 || manifestBytes.Length > CustomParticleCloudManifestMaxBytes) throw new InvalidDataException("Cloud manifest size is invalid.");
                string text = Encoding.UTF8.GetString(manifestBytes);
                List<CustomParticlePresetDefinition> parsed = ParseCustomParticleCloudManifest(text, folder);
                if (parsed.Count == 0 && !IsValidEmptyCustomParticleCloudManifest(text)) throw new InvalidDataException("Cloud manifest contains no valid presets.");
                foreach (CustomParticlePresetDefinition preset in parsed)
                {
                    // An image is downloaded only when its cached copy is missing or its hash
                    // differs, so an unchanged preset costs one local hash.
                    bool ready = File.Exists(preset.CachedImagePath) && string.Equals(ComputeFileSha256(preset.CachedImagePath), preset.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (!ready)
                    {
                        // Downloads into a side file, checks size and SHA-256 there, and only then
                        // commits it over the cached image, so a failed or mismatching download
                        // leaves the existing copy in place.
                        string temp = preset.CachedImagePath + ".download";
                        if (File.Exists(temp)) File.Delete(temp);
                        byte[] bytes;
                        using (WebClient imageWeb = new WebClient())
                        {
                            // The file name has already passed the token check, and
                            // EscapeDataString encodes it for the URL path.
                            bytes = await imageWeb.DownloadDataTaskAsync(new Uri(baseUrl + Uri.EscapeDataString(preset.FileName)));
                        }
                        if (bytes == null || bytes.Length == 0 || bytes.Length > CustomParticleCloudImageMaxBytes) throw new InvalidDataException("Preset image rejected: " + preset.FileName);
                        File.WriteAllBytes(temp, bytes);
                        if (!string.Equals(ComputeFileSha256(temp), preset.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(temp); throw new InvalidDataException("SHA-256 validation failed: " + preset.FileName); }
                        CommitCustomParticleFileTransactionally(temp, preset.CachedImagePath);
                    }
                }
                // The manifest goes last, through its own side file, once every image is in place.
                string manifestPath = GetCustomParticleCloudManifestCachePath();
                string manifestTemp = manifestPath + ".new";
                if (File.Exists(manifestTemp)) File.Delete(manifestTemp);
                File.WriteAllBytes(manifestTemp, manifestBytes);
                CommitCustomParticleFileTransactionally(manifestTemp, manifestPath);
                ApplyCustomParticleCloudCatalog(parsed);
                customParticleCloudLoaded = true;
                customParticleCloudLastRefreshUtc = DateTime.UtcNow;
                customParticleCloudStatus = parsed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " verified cloud preset(s) synchronized.";
                SaveSettings();
                return customParticleCloudStatus;
            }
            catch (Exception ex)
            {
                // Falls back to the cached catalog. If that also fails, the current catalog stays
                // as it was and only the status text changes.
                string cacheStatus;
                TryLoadCustomParticleCloudFromCache(out cacheStatus);
                customParticleCloudStatus = "Cloud refresh failed; " + cacheStatus + " (" + ex.Message + ")";
                return customParticleCloudStatus;
            }
            finally { customParticleCloudRefreshing = false; }
        }

        /// <summary>
        /// Creates five favorite slots named "Favorite 1" through "Favorite 5", with all other
        /// properties left at their defaults.
        /// </summary>
        private static CustomParticleFavorite[] CreateDefaultCustomParticleFavorites()
        {
            CustomParticleFavorite[] values = new CustomParticleFavorite[5];
            for (int i = 0; i < values.Length; i++)
                values[i] = new CustomParticleFavorite { Name = "Favorite " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) };
            return values;
        }


    }
}
