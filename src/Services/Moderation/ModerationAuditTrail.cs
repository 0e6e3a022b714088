/*
 * Appends one tab-separated line per moderation event to a daily, UTC-named file in
 * Logs/Moderation under the application base directory. Every field is redacted, has line breaks
 * and tabs flattened and is capped in length. A file that has reached 2 MiB is renamed aside
 * before the write, and only the 14 most recently written audit files are kept. All work happens
 * under one static lock, and failures produce only a warning log.
 */
using System;
using System.IO;
using System.Text;

namespace ObneBex.Services.Moderation
{
    // Bounded, redacted audit trail for moderation events.
    internal static class ModerationAuditTrail
    {
        internal static void Record(
            string stage,
            int generation,
            string action,
            string room,
            string target,
            string result,
            string reason)
        {
            try
            {
                // Serializes rotation, append and pruning across threads in this process, so two
                // events cannot rotate or interleave the same file.
                lock (Gate)
                {
                    string logsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Moderation");
                    Directory.CreateDirectory(logsDirectory);

                    // The file name uses the UTC date, so all events of one UTC day share a file
                    // until it is rotated.
                    string path = Path.Combine(logsDirectory, "moderation_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".audit");
                    RotateIfRequired(path);

                    var builder = new StringBuilder();
                    builder.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                    builder.Append("\trun=").Append(Safe(AppLogger.CurrentRunId, 80));
                    builder.Append("\tstage=").Append(Safe(stage, 32));
                    builder.Append("\tgeneration=").Append(generation);
                    builder.Append("\taction=").Append(Safe(action, 24));
                    builder.Append("\troom=").Append(Safe(room, 96));
                    builder.Append("\ttarget=").Append(Safe(target, 96));
                    builder.Append("\tresult=").Append(Safe(result, 24));
                    builder.Append("\treason=").Append(Safe(reason, 160));
                    builder.AppendLine();

                    File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                    Prune(logsDirectory);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Moderation audit write failed: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Redacts first, then replaces CR, LF and tab with spaces so a value cannot break the
        /// one-line, tab-separated layout. It then trims and truncates; for example, a
        /// 200-character reason keeps its first 160.
        /// </summary>
        private static string Safe(string value, int maximumLength)
        {
            string result = SensitiveDataRedactor.Redact(value ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace('\t', ' ')
                .Trim();
            if (result.Length > maximumLength)
            {
                result = result.Substring(0, maximumLength);
            }

            return result;
        }

        /// <summary>
        /// Rotates at 2,097,152 bytes or more by renaming the file with the UTC time (HHmmss) and
        /// ".old" appended. The append that follows then starts a fresh file with the same daily
        /// name.
        /// </summary>
        private static void RotateIfRequired(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length < MaximumAuditBytes)
            {
                return;
            }

            string archived = path + "." + DateTime.UtcNow.ToString("HHmmss") + ".old";
            File.Move(path, archived);
        }

        private static void Prune(string folder)
        {
            // The pattern also matches rotated ".old" archives, so they count toward the 14-file
            // limit.
            FileInfo[] files = new DirectoryInfo(folder).GetFiles("moderation_*.audit*");
            Array.Sort(files, delegate(FileInfo left, FileInfo right)
            {
                // Sorts newest first by last write time; from index 14 onward every file is
                // deleted, and a file that cannot be deleted is skipped silently.
                return right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc);
            });

            for (int index = MaximumAuditFiles; index < files.Length; index++)
            {
                try { files[index].Delete(); }
                catch { }
            }
        }

        private static readonly object Gate = new object();
        private const long MaximumAuditBytes = 2L * 1024L * 1024L;
        private const int MaximumAuditFiles = 14;
    }
}
