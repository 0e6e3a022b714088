/*
 * Persists settings as a versioned JSON document holding a format version, a save time and a
 * case-insensitive key-value map, and migrates an older plain key=value file into it. Each write
 * goes to a .tmp sibling first and then replaces the target, keeping the previous file as .bak
 * where File.Replace works. Load repairs earlier failures in order: it promotes an orphaned .tmp
 * when the main file is missing, then falls back to .bak when the main file won't parse. Only when
 * no JSON file exists does it read and archive the legacy file. A per-instance lock serializes
 * Load and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ObneBex.Services
{
    [DataContract]
    internal sealed class VersionedSettingsDocument
    {
        [DataMember(Order = 1)]
        public int Version { get; set; }

        [DataMember(Order = 2)]
        public DateTime SavedUtc { get; set; }

        [DataMember(Order = 3)]
        public Dictionary<string, string> Values { get; set; }
    }

    internal sealed class VersionedSettingsStore
    {
        /// <summary>
        /// Written into every saved document; Load rewrites files with a lower version and leaves
        /// higher ones untouched.
        /// </summary>
        public const int CurrentVersion = 2;
        private readonly KeyValueSettingsStore legacyStore = new KeyValueSettingsStore();
        /// <summary>
        /// Serializes Load and Save within one instance only; SaveCore takes no lock, so every
        /// caller must already hold it.
        /// </summary>
        private readonly object settingsSync = new object();

        /// <summary>
        /// Returns a fresh case-insensitive map and never throws. Any failure is logged and
        /// whatever was collected so far is returned, possibly empty. Keys differing only by case
        /// collapse, with the last one winning.
        /// </summary>
        public IDictionary<string, string> Load(string jsonPath, string legacyPath)
        {
            lock (settingsSync)
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Must run before the existence check, because it can create jsonPath from an
                    // interrupted save's .tmp.
                    RecoverInterruptedWrite(jsonPath);
                    if (File.Exists(jsonPath))
                    {
                        VersionedSettingsDocument document = TryReadDocument(jsonPath, "primary");
                        // A main file that exists but won't parse falls back to .bak. If that also
                        // fails, the result is empty and the legacy file is not consulted, since
                        // this branch returns either way.
                        if (document == null)
                        {
                            document = TryReadDocument(jsonPath + ".bak", "backup");
                            if (document != null)
                            {
                                // Restores the main file from the backup so the next load doesn't
                                // repeat the fallback; the backup itself stays in place.
                                CopyRecoveredDocument(jsonPath + ".bak", jsonPath);
                                AppLogger.Info("Recovered settings from the backup file.");
                            }
                        }

                        if (document != null && document.Values != null)
                        {
                            foreach (KeyValuePair<string, string> pair in document.Values)
                                values[pair.Key] = pair.Value ?? string.Empty;

                            // Re-saving upgrades an older file in place: a version 1 document is
                            // rewritten as version 2 with the same values, and that save turns the
                            // old file into the .bak.
                            if (document.Version < CurrentVersion) SaveCore(jsonPath, values);
                            else if (document.Version > CurrentVersion) AppLogger.Info("Settings were created by a newer application version; supported values were loaded safely.");
                        }

                        return values;
                    }

                    // Migration runs only when no JSON file exists. The JSON is written before the
                    // legacy file is archived, so if the write throws, the legacy file stays for
                    // the next attempt.
                    if (!String.IsNullOrWhiteSpace(legacyPath) && File.Exists(legacyPath))
                    {
                        IDictionary<string, string> legacyValues = legacyStore.Load(legacyPath);
                        foreach (KeyValuePair<string, string> pair in legacyValues)
                            values[pair.Key] = pair.Value ?? string.Empty;

                        SaveCore(jsonPath, values);
                        ArchiveLegacyFile(legacyPath);
                        AppLogger.Info("Migrated legacy settings to versioned AppData storage.");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("VersionedSettingsStore.Load failed.", ex);
                }
                return values;
            }
        }

        /// <summary>
        /// Splits each line on its first '=', so the value may contain more: "Theme = Dark=1"
        /// stores key "Theme" with value "Dark=1". Lines without '=', or starting with it, are
        /// skipped. Unlike the legacy loader, '#' and ';' lines are not treated as comments. The
        /// lock is taken inside Save.
        /// </summary>
        public void SaveText(string jsonPath, string keyValueText)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = (keyValueText ?? String.Empty).Replace("\r", String.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (String.IsNullOrWhiteSpace(line)) continue;
                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                string key = line.Substring(0, separator).Trim();
                if (key.Length == 0) continue;
                values[key] = line.Substring(separator + 1).Trim();
            }
            Save(jsonPath, values);
        }

        public void Save(string jsonPath, IEnumerable<KeyValuePair<string, string>> values)
        {
            lock (settingsSync)
            {
                SaveCore(jsonPath, values);
            }
        }

        /// <summary>
        /// Keeps only non-blank keys, replaces line breaks in values with spaces, then writes
        /// through a temp file. A blank path throws ArgumentException.
        /// </summary>
        private void SaveCore(string jsonPath, IEnumerable<KeyValuePair<string, string>> values)
        {
            if (String.IsNullOrWhiteSpace(jsonPath)) throw new ArgumentException("A settings path is required.", "jsonPath");
            Dictionary<string, string> storedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                foreach (KeyValuePair<string, string> pair in values)
                {
                    if (String.IsNullOrWhiteSpace(pair.Key)) continue;
                    storedValues[pair.Key] = Sanitize(pair.Value);
                }
            }

            VersionedSettingsDocument document = new VersionedSettingsDocument
            {
                Version = CurrentVersion,
                SavedUtc = DateTime.UtcNow,
                Values = storedValues
            };

            string directory = Path.GetDirectoryName(jsonPath);
            if (!String.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            string temporaryPath = jsonPath + ".tmp";
            string backupPath = jsonPath + ".bak";
            bool temporaryWritten = false;
            try
            {
                // CreateNew fails if a .tmp already exists, so a stale one is removed first; the
                // stream is flushed to disk before the file can replace the real one.
                TryDelete(temporaryPath);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(VersionedSettingsDocument));
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, document);
                    stream.Flush(true);
                }
                // Marks the point after which the new content is complete on disk; that decides
                // how an IOException is handled below.
                temporaryWritten = true;

                // File.Replace swaps in the new file and keeps the old one as .bak, ignoring
                // metadata merge errors. A first save has nothing to replace, so the file is moved
                // instead.
                if (File.Exists(jsonPath)) File.Replace(temporaryPath, jsonPath, backupPath, true);
                else File.Move(temporaryPath, jsonPath);
            }
            catch (PlatformNotSupportedException)
            {
                // Where File.Replace isn't supported, the target is deleted and the .tmp moved in,
                // so no .bak is refreshed; exceptions from this path reach the caller.
                ReplaceFallback(temporaryPath, jsonPath);
            }
            catch (IOException ex)
            {
                // An IOException before the temp file is complete means the new content never
                // fully existed, so the temp file is removed and the error rethrown. After that
                // point the same delete-and-move fallback finishes the save.
                if (!temporaryWritten)
                {
                    AppLogger.Error("VersionedSettingsStore.Save failed.", ex);
                    TryDelete(temporaryPath);
                    throw;
                }
                ReplaceFallback(temporaryPath, jsonPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("VersionedSettingsStore.Save failed.", ex);
                TryDelete(temporaryPath);
                throw;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a blank path, a missing file, malformed JSON, or
        /// JSON that isn't this document type; sourceLabel only shapes the log message.
        /// </summary>
        private static VersionedSettingsDocument TryReadDocument(string path, string sourceLabel)
        {
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                return ReadDocument(path);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not read " + sourceLabel + " settings file.", ex);
                return null;
            }
        }

        /// <summary>
        /// Covers a save that stopped after the old file was deleted but before the .tmp was moved
        /// in. It runs only when the main file is missing, and it promotes the .tmp only if that
        /// file parses as a document; otherwise the .tmp is left where it is.
        /// </summary>
        private static void RecoverInterruptedWrite(string jsonPath)
        {
            if (String.IsNullOrWhiteSpace(jsonPath) || File.Exists(jsonPath)) return;
            string temporaryPath = jsonPath + ".tmp";
            VersionedSettingsDocument temporaryDocument = TryReadDocument(temporaryPath, "temporary");
            if (temporaryDocument == null) return;
            try
            {
                File.Move(temporaryPath, jsonPath);
                AppLogger.Info("Recovered settings from an interrupted save.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not recover interrupted settings save.", ex);
            }
        }

        /// <summary>
        /// Copies through a .recovery file so the backup is never moved or consumed. Failures are
        /// only logged, and Load still uses the values it already read from the backup.
        /// </summary>
        private static void CopyRecoveredDocument(string sourcePath, string destinationPath)
        {
            try
            {
                string recoveryPath = destinationPath + ".recovery";
                File.Copy(sourcePath, recoveryPath, true);
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                File.Move(recoveryPath, destinationPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not restore the recovered settings document.", ex);
            }
        }

        /// <summary>
        /// ReadObject throws on malformed content, and the as-cast turns a result of another type
        /// into null. The Read share lets other readers open the file meanwhile.
        /// </summary>
        private static VersionedSettingsDocument ReadDocument(string path)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(VersionedSettingsDocument));
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return serializer.ReadObject(stream) as VersionedSettingsDocument;
            }
        }

        /// <summary>
        /// Renames the legacy file, so settings.ini becomes settings.ini.migrated-v2.bak, replacing
        /// any earlier archive of that name. On failure the legacy file stays, but later loads find
        /// the JSON file and skip migration.
        /// </summary>
        private static void ArchiveLegacyFile(string legacyPath)
        {
            try
            {
                string archivePath = legacyPath + ".migrated-v" + CurrentVersion + ".bak";
                if (File.Exists(archivePath)) File.Delete(archivePath);
                File.Move(legacyPath, archivePath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("VersionedSettingsStore.ArchiveLegacyFile failed.", ex);
            }
        }

        /// <summary>
        /// Between the delete and the move the main file is absent; RecoverInterruptedWrite handles
        /// a stop in that gap.
        /// </summary>
        private static void ReplaceFallback(string temporaryPath, string path)
        {
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporaryPath, path);
        }

        private static string Sanitize(string value)
        {
            // CR and LF each become one space, so a value "a", CR, LF, "b" is stored as "a  b".
            return (value ?? String.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { AppLogger.Error("VersionedSettingsStore.TryDelete failed.", ex); }
        }
    }

    /// <summary>
    /// Reads and writes the older plain format: one key=value per line, with '#' and ';' lines as
    /// comments. Writes use the same temp-then-replace scheme as the versioned store.
    /// </summary>
    internal sealed class KeyValueSettingsStore
    {
        /// <summary>
        /// Never throws: a missing file gives an empty map, and a read error is logged and returns
        /// what was parsed so far. The split uses the first '=' in the untrimmed line, so "  = x"
        /// yields an empty key and is skipped. A later key matching an earlier one in any case
        /// overwrites it.
        /// </summary>
        public IDictionary<string, string> Load(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return values;
            try
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (String.IsNullOrWhiteSpace(line)) continue;
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith(";", StringComparison.Ordinal)) continue;
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    if (String.IsNullOrWhiteSpace(key)) continue;
                    values[key] = value;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("KeyValueSettingsStore.Load failed for " + path + ".", ex);
            }
            return values;
        }

        /// <summary>
        /// Writes the pairs in enumeration order as key=value lines ending with the platform line
        /// terminator. Null keys become empty, and only values have line breaks flattened.
        /// </summary>
        public void Save(string path, IEnumerable<KeyValuePair<string, string>> values)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("A settings path is required.", "path");
            string directory = Path.GetDirectoryName(path);
            if (!String.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            if (values != null)
            {
                foreach (KeyValuePair<string, string> pair in values)
                {
                    builder.Append(pair.Key ?? String.Empty);
                    builder.Append('=');
                    builder.AppendLine(SanitizeValue(pair.Value));
                }
            }
            AtomicWrite(path, builder.ToString());
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark to .tmp, overwriting any stale file there, then
        /// replaces the target and keeps the old file as .bak.
        /// </summary>
        public void AtomicWrite(string path, string content)
        {
            string temporaryPath = path + ".tmp";
            string backupPath = path + ".bak";
            bool temporaryWritten = false;
            try
            {
                File.WriteAllText(temporaryPath, content ?? String.Empty, new System.Text.UTF8Encoding(false));
                temporaryWritten = true;
                if (File.Exists(path)) File.Replace(temporaryPath, path, backupPath, true);
                else File.Move(temporaryPath, path);
            }
            catch (PlatformNotSupportedException)
            {
                FallbackMove(temporaryPath, path);
            }
            catch (IOException ex)
            {
                // Before the temp file is complete, the error is rethrown after cleanup; after
                // that point, the save is finished by deleting the target and moving the temp file
                // in.
                if (!temporaryWritten)
                {
                    AppLogger.Error("KeyValueSettingsStore.AtomicWrite failed for " + path + ".", ex);
                    TryDelete(temporaryPath);
                    throw;
                }
                FallbackMove(temporaryPath, path);
            }
            catch (Exception ex)
            {
                AppLogger.Error("KeyValueSettingsStore.AtomicWrite failed for " + path + ".", ex);
                TryDelete(temporaryPath);
                throw;
            }
        }

        /// <summary>
        /// Any failure here is logged, the temp file deleted and the exception rethrown to the
        /// caller of Save or AtomicWrite.
        /// </summary>
        private static void FallbackMove(string temporaryPath, string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporaryPath, path);
            }
            catch (Exception ex)
            {
                AppLogger.Error("KeyValueSettingsStore fallback move failed for " + path + ".", ex);
                TryDelete(temporaryPath);
                throw;
            }
        }

        private static string SanitizeValue(string value)
        {
            return (value ?? String.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { AppLogger.Error("KeyValueSettingsStore.TryDelete failed for " + path + ".", ex); }
        }
    }
}
