/*
 * Exercises VersionedSettingsStore against files in a per-test temporary folder. One test writes
 * raw key=value text, reads it back with a new store, then checks that a failed save leaves the
 * stored values intact. The other checks that a legacy text file is migrated on first load, and
 * that a primary file that no longer parses falls back to an earlier saved copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObneBex.Services;
using Xunit;

namespace ObneBex.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
        /// which Dispose removes recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "obnebex-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SettingsSaveAndLoad()
        {
            string path = Path.Combine(folder, "settings.json");
            VersionedSettingsStore store = new VersionedSettingsStore();

            // Expected parse, traced: CRLF and LF both end lines. Keys compare case-insensitively,
            // so the later volume=90 replaces Volume=80. Only the first '=' splits, so Room keeps
            // "a=b". The empty-key and no-separator lines are dropped, which leaves 2 entries.
            store.SaveText(path, "Volume=80\r\nRoom=a=b\n=skipped\nnoseparator\nvolume=90\n");
            IDictionary<string, string> values = new VersionedSettingsStore().Load(path, null);

            Assert.Equal("90", values["VOLUME"]);
            Assert.Equal("a=b", values["Room"]);
            Assert.Equal(2, values.Count);

            // A temporary file that cannot be written fails the save and keeps the saved settings.
            Directory.CreateDirectory(path + ".tmp");
            Assert.ThrowsAny<IOException>(() => store.SaveText(path, "Volume=10\n"));
            // A new store reloads from disk, showing the failed save never replaced settings.json.
            Assert.Equal("90", new VersionedSettingsStore().Load(path, null)["VOLUME"]);
        }

        [Fact]
        public void LegacySettingsAreMigratedAndUnreadablePrimaryFallsBackToBackup()
        {
            string path = Path.Combine(folder, "settings.json");
            string legacy = Path.Combine(folder, "settings.txt");
            File.WriteAllText(legacy, "Theme=Dark\n");
            VersionedSettingsStore store = new VersionedSettingsStore();

            // The primary file does not exist yet, so Load reads the legacy text, writes the
            // primary and deletes the legacy file.
            Assert.Equal("Dark", store.Load(path, legacy)["Theme"]);
            Assert.True(File.Exists(path));
            Assert.False(File.Exists(legacy));

            store.Save(path, new Dictionary<string, string> { { "Theme", "Light" } });
            store.Save(path, new Dictionary<string, string> { { "Theme", "Blue" } });
            // This overwrites the primary with text that is not valid JSON and leaves any backup
            // untouched.
            File.WriteAllText(path, "{ not json");
            // The expected value is Light, from the first of the two saves, so the backup holds
            // the contents from before the latest save.
            Assert.Equal("Light", store.Load(path, legacy)["Theme"]);
        }
    }
}
