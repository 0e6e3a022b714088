/*
 * Builds a support zip for the user to share. CreateBundle picks the first writable folder among
 * Desktop, Documents and a local Support Bundles folder, and finds a file name not yet taken. It
 * writes the archive to a .tmp file and renames it when complete. The archive holds a README, a
 * system summary, the log lines that match a set of markers, and the five newest crash reports.
 * All text is redacted as it is built and again as each entry is written. Errors propagate to the
 * caller after the partial temporary file is removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ObneBex.Services.Diagnostics
{
    /// <summary>
    /// Creates a deliberately narrow local support archive containing a system
    /// summary, a filtered diagnostic log, and recent crash reports. Every
    /// included text file is redacted once more at write time.
    /// </summary>
    internal static class SupportBundleService
    {
        /// <summary>
        /// Number of newest crash reports copied into the bundle.
        /// </summary>
        private const int MaximumCrashReports = 5;
        /// <summary>
        /// Limit on the filtered log, checked against StringBuilder.Length, which counts UTF-16
        /// characters, after each appended line.
        /// </summary>
        private const int MaximumFilteredLogBytes = 512 * 1024;
        /// <summary>
        /// Byte limit for each crash report. ReadBoundedText keeps the last part of a longer file
        /// and marks that content was left out.
        /// </summary>
        private const int MaximumCrashReportBytes = 512 * 1024;

        internal static string CreateBundle()
        {
            string folder = ResolveBundleDestinationFolder();
            // The stem has the form RCZ_Support_<UTC yyyyMMdd_HHmmss>_<run id>. GetUniquePath adds
            // _1, _2 and so on if that name is already taken.
            string stem = "RCZ_Support_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + AppLogger.CurrentRunId;
            string destination = GetUniquePath(folder, stem, ".zip");
            string temporary = destination + ".tmp";

            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }

            try
            {
                // The ZipArchive is disposed before the stream, because it writes the zip's
                // central directory on dispose. Only after both are closed is the file a complete
                // archive that can be moved.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, false, Encoding.UTF8))
                {
                    AddText(archive, "README.txt", BuildReadme());
                    AddText(archive, "system-summary.txt", BuildSystemSummary());
                    AddText(archive, "diagnostic-log.txt", BuildFilteredDiagnosticLog());
                    AddCrashReports(archive);
                }

                // The rename happens only after the archive is closed, so the .zip name is never
                // left on a partial archive.
                File.Move(temporary, destination);
                AppLogger.Info("Privacy-safe support bundle created: " + Path.GetFileName(destination));
                return destination;
            }
            finally
            {
                // After a successful move the temporary file no longer exists. After a failure the
                // partial file is deleted, and the original exception still propagates.
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch
                {
                    // Best-effort cleanup only.
                }
            }
        }

        /// <summary>
        /// Each candidate is tried in order and proven writable by creating and deleting a probe
        /// file. Blank folder paths are skipped. If all three fail, IOException is thrown and no
        /// bundle is written.
        /// </summary>
        private static string ResolveBundleDestinationFolder()
        {
            string[] candidates = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reapers Chat Zone", "Support Bundles")
            };

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(candidate);
                    string testPath = Path.Combine(candidate, ".support-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(testPath, "RCZ", new UTF8Encoding(false));
                    File.Delete(testPath);
                    return candidate;
                }
                catch
                {
                }
            }

            throw new IOException("No writable local folder was available for the support bundle.");
        }

        /// <summary>
        /// For example, if stem.zip exists the next name tried is stem_1.zip, then stem_2.zip. A
        /// name whose .tmp already exists is skipped too, so two bundles in progress never share a
        /// temporary file.
        /// </summary>
        private static string GetUniquePath(string folder, string stem, string extension)
        {
            string candidate = Path.Combine(folder, stem + extension);
            int suffix = 1;

            while (File.Exists(candidate) || File.Exists(candidate + ".tmp"))
            {
                candidate = Path.Combine(folder, stem + "_" + suffix + extension);
                suffix++;
            }

            return candidate;
        }

        private static string BuildReadme()
        {
            return
                "REAPERS CHAT ZONE SUPPORT BUNDLE\r\n" +
                "CreatedUtc=" + DateTime.UtcNow.ToString("O") + "\r\n" +
                "RunId=" + AppLogger.CurrentRunId + "\r\n\r\n" +
                "This bundle contains a system summary, a filtered diagnostic log, and up to five recent local crash reports.\r\n" +
                "Normal chat messages, private-message history, passwords, session tokens, update signing keys, account databases, and user-uploaded files are intentionally excluded.\r\n" +
                "Sensitive values are redacted again while the bundle is created. Review the files before sharing them.\r\n";
        }

        private static string BuildSystemSummary()
        {
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            var summary = new StringBuilder();
            summary.AppendLine("Application=" + (assemblyName.Name ?? string.Empty));
            summary.AppendLine("Version=" + (assemblyName.Version?.ToString() ?? string.Empty));
            summary.AppendLine("RunId=" + AppLogger.CurrentRunId);
            summary.AppendLine("CreatedUtc=" + DateTime.UtcNow.ToString("O"));
            summary.AppendLine("OS=" + Environment.OSVersion);
            summary.AppendLine("Framework=" + Environment.Version);
            summary.AppendLine("Is64BitProcess=" + Environment.Is64BitProcess);
            summary.AppendLine("ProcessorCount=" + Environment.ProcessorCount);

            try
            {
                summary.AppendLine("WorkingSetBytes=" + Process.GetCurrentProcess().WorkingSet64);
            }
            catch
            {
            }

            return SensitiveDataRedactor.Redact(summary.ToString());
        }

        /// <summary>
        /// Reads the current log from its start and keeps only lines that contain a marker,
        /// ignoring case; for example, "Voice connection failed" matches. Once the cap is reached
        /// reading stops, so in a large log the newest matching lines are the ones left out.
        /// </summary>
        private static string BuildFilteredDiagnosticLog()
        {
            string logPath = AppLogger.GetCurrentLogPath();
            if (!File.Exists(logPath))
            {
                return "No current application log was available.\r\n";
            }

            string[] markers = new[]
            {
                "[WARN]", "[ERROR]", "PLATINUM", "audit", "recovery", "camera", "voice",
                "PTT", "connection", "JOINOK", "authority", "update", "crash", "exception",
                "timeout", "failed"
            };
            var content = new StringBuilder();

            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line is checked against every marker with ordinal, case-insensitive
                    // comparison, so "Timeout" and "TIMEOUT" both match "timeout".
                    bool include = markers.Any(marker => line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!include)
                    {
                        continue;
                    }

                    string redacted = SensitiveDataRedactor.Redact(line);
                    content.AppendLine(redacted);
                    if (content.Length >= MaximumFilteredLogBytes)
                    {
                        break;
                    }
                }
            }

            return content.Length == 0
                ? "No warning, error, recovery, media, authority, or certification entries were found in the current log.\r\n"
                : content.ToString();
        }

        /// <summary>
        /// Uses the same crash folder and crash_*.txt pattern as CrashDiagnosticsService. It takes
        /// the five newest files by last write time and skips any that cannot be read, so one
        /// locked report does not fail the bundle.
        /// </summary>
        private static void AddCrashReports(ZipArchive archive)
        {
            string crashFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Reapers Chat Zone", "Diagnostics", "Crashes");

            if (!Directory.Exists(crashFolder))
            {
                return;
            }

            var reports = new DirectoryInfo(crashFolder)
                .GetFiles("crash_*.txt")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Take(MaximumCrashReports);

            foreach (FileInfo report in reports)
            {
                string text;
                try
                {
                    text = ReadBoundedText(report.FullName, MaximumCrashReportBytes);
                }
                catch
                {
                    continue;
                }

                AddText(archive, "crashes/" + report.Name, SensitiveDataRedactor.Redact(text));
            }
        }

        /// <summary>
        /// Keeps the last maximumBytes bytes of the file. For example, a 600,000-byte report is
        /// read from offset 600,000 − 524,288 = 75,712. It drops the partial first line and puts an
        /// omission notice in front. Files within the limit come back whole, without the notice.
        /// </summary>
        private static string ReadBoundedText(string path, int maximumBytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                long start = Math.Max(0L, stream.Length - maximumBytes);
                stream.Position = start;

                using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
                {
                    string text = reader.ReadToEnd();
                    if (start > 0)
                    {
                        int firstNewline = text.IndexOf('\n');
                        if (firstNewline >= 0 && firstNewline + 1 < text.Length)
                        {
                            text = text.Substring(firstNewline + 1);
                        }

                        text = "[Earlier crash-report content omitted by size limit.]\r\n" + text;
                    }

                    return text;
                }
            }
        }

        /// <summary>
        /// Each entry's writer is disposed before the next entry is created, because an archive
        /// opened for creation allows only one entry stream to be open at a time. The content is
        /// redacted again here, whatever the caller already did.
        /// </summary>
        private static void AddText(ZipArchive archive, string entryName, string content)
        {
            ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using (Stream entryStream = entry.Open())
            using (var writer = new StreamWriter(entryStream, new UTF8Encoding(false)))
            {
                writer.Write(SensitiveDataRedactor.Redact(content ?? string.Empty));
            }
        }
    }
}
