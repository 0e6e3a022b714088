/*
 * Collects log lines from any thread and writes them to disk on one background thread. Callers
 * format an entry, put it on a concurrent queue and signal the writer. The writer is started on
 * the first write; it wakes on that signal or every 500 ms and appends up to 256 entries per batch
 * to a per-day UTC file, rotating the file once it reaches 5 MB. Warning, error and
 * certification-failure counters build up across the run. BeginApplicationRun prunes old files
 * once per process, and CompleteApplicationRun writes the summary line and waits briefly for it to
 * reach disk.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ObneBex
{
    internal static class AppLogger
    {
        /// <summary>
        /// Taken only by DrainPendingEntries, so folder creation, rotation and append happen as one
        /// step per batch.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Shared between every caller of Write, which enqueue, and the single writer thread, which
        /// dequeues.
        /// </summary>
        private static readonly ConcurrentQueue<PendingLogEntry> PendingEntries = new ConcurrentQueue<PendingLogEntry>();
        /// <summary>
        /// Auto-reset, so one Set wakes one wait; the 500 ms timeout in WriterLoop still drains
        /// entries if a signal is consumed before they land.
        /// </summary>
        private static readonly AutoResetEvent WriterSignal = new AutoResetEvent(false);
        /// <summary>
        /// Built once per process from the UTC start time (yyyyMMdd-HHmmss), a dash and the process
        /// id, and stamped on every entry.
        /// </summary>
        private static readonly string RunId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Process.GetCurrentProcess().Id;
        /// <summary>
        /// Set from 0 to 1 by CompareExchange so only one writer thread is ever created.
        /// </summary>
        private static int writerThreadStarted;
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, the size at which RotateIfRequired moves the current
        /// file aside.
        /// </summary>
        private const long MaximumLogBytes = 5L * 1024L * 1024L;

        public static string CurrentRunId { get { return RunId; } }
        /// <summary>
        /// These counters are changed only through Interlocked and read through Volatile.Read.
        /// </summary>
        private static int warningCount;
        private static int errorCount;
        private static int certificationFailureCount;
        /// <summary>
        /// These are one-shot flags: the first Interlocked.Exchange sees 0 and proceeds, and every
        /// later call sees 1 and returns.
        /// </summary>
        private static int runStarted;
        private static int runCompleted;

        /// <summary>
        /// Uses a folder under local application data, and falls back to a Logs folder beside the
        /// executable when that lookup throws or returns blank.
        /// </summary>
        private static string GetLogFolder()
        {
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(local)) return Path.Combine(local, "Reapers Chat Zone", "Diagnostics", "Logs");
            }
            catch { }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        public static string GetCurrentLogPath()
        {
            // The date is recomputed on each call, so a batch drained after UTC midnight goes into
            // the next day's file.
            return Path.Combine(GetLogFolder(), "client_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
        }

        public static void BeginApplicationRun()
        {
            if (Interlocked.Exchange(ref runStarted, 1) != 0) return;
            PruneOldLogs();
            Info("PLATINUM RUN START run=" + RunId + " process=" + Process.GetCurrentProcess().Id + " framework=" + Environment.Version + " os=" + Environment.OSVersion + " x64=" + Environment.Is64BitProcess);
        }

        public static void CompleteApplicationRun(string reason)
        {
            if (Interlocked.Exchange(ref runCompleted, 1) != 0) return;
            // The run counts as PASS only when no logged message matched IsCertificationFailure.
            string result = Volatile.Read(ref certificationFailureCount) == 0 ? "PASS" : "FAILED";
            string evidence = "PLATINUM RUN COMPLETE run=" + RunId +
                " result=" + result +
                " certificationFailures=" + Volatile.Read(ref certificationFailureCount) +
                " warnings=" + Volatile.Read(ref warningCount) +
                " errors=" + Volatile.Read(ref errorCount) +
                " reason=" + (reason ?? string.Empty);
            // updateCounters is false so this summary, logged as ERROR on failure, does not raise
            // errorCount itself; waitForWrite is true so the caller blocks up to 1200 ms until the
            // writer has flushed it.
            Write(Volatile.Read(ref certificationFailureCount) == 0 ? "INFO" : "ERROR", evidence, null, false, true);
        }

        public static void Info(string message) { Write("INFO", message, null); }
        public static void Warn(string message) { Write("WARN", message, null); }
        public static void Error(string message) { Write("ERROR", message, null); }
        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        /// <summary>
        /// Completion stays null unless the caller asked to wait for the write.
        /// </summary>
        private sealed class PendingLogEntry
        {
            public string Text;
            public ManualResetEventSlim Completion;
        }

        private static void Write(string level, string message, Exception ex)
        {
            Write(level, message, ex, true);
        }

        private static void Write(string level, string message, Exception ex, bool updateCounters)
        {
            Write(level, message, ex, updateCounters, false);
        }

        private static void Write(string level, string message, Exception ex, bool updateCounters, bool waitForWrite)
        {
            // Counting happens before formatting, so a message is counted even if the later
            // enqueue fails; certification failures are counted at any level, including INFO.
            if (updateCounters)
            {
                if (string.Equals(level, "WARN", StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref warningCount);
                else if (string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref errorCount);
                if (IsCertificationFailure(message)) Interlocked.Increment(ref certificationFailureCount);
            }

            ManualResetEventSlim completion = null;
            try
            {
                string entryText = BuildEntry(level, message, ex);
                if (waitForWrite) completion = new ManualResetEventSlim();
                EnsureWriterThreadStarted();
                PendingEntries.Enqueue(new PendingLogEntry { Text = entryText, Completion = completion });
                WriterSignal.Set();
                // This wait is bounded and its result is ignored, so the caller moves on after
                // 1200 ms even if the batch is still writing.
                if (completion != null) completion.Wait(1200);
            }
            catch (Exception)
            {
                // If building or enqueueing fails, the raw message goes only to debug output.
                try { Debug.WriteLine(message); } catch { }
            }
            finally
            {
                // The writer may still call Set after this dispose, which is why
                // DrainPendingEntries wraps Set in its own try/catch.
                if (completion != null) completion.Dispose();
            }
        }

        private static void EnsureWriterThreadStarted()
        {
            if (Interlocked.CompareExchange(ref writerThreadStarted, 1, 0) != 0) return;
            // As a background thread it is stopped at process exit, so entries still queued then
            // are dropped unless a caller waited for them.
            Thread writer = new Thread(WriterLoop) { Name = "RCZ Diagnostic Log Writer", IsBackground = true, Priority = ThreadPriority.BelowNormal };
            writer.Start();
        }

        private static void WriterLoop()
        {
            while (true)
            {
                WriterSignal.WaitOne(500);
                DrainPendingEntries();
            }
        }


        private static void DrainPendingEntries()
        {
            if (PendingEntries.IsEmpty) return;
            var batch = new System.Collections.Generic.List<PendingLogEntry>(64);
            PendingLogEntry entry;
            // At most 256 entries are taken per pass; any left over are picked up through the
            // re-signal in the finally block.
            while (batch.Count < 256 && PendingEntries.TryDequeue(out entry))
            {
                if (entry != null) batch.Add(entry);
            }
            if (batch.Count == 0) return;
            try
            {
                var combined = new StringBuilder();
                // The batch is joined into one string so the file is opened and appended once per
                // batch.
                for (int index = 0; index < batch.Count; index++) combined.Append(batch[index].Text ?? string.Empty);
                lock (SyncRoot)
                {
                    string folder = GetLogFolder();
                    Directory.CreateDirectory(folder);
                    string path = GetCurrentLogPath();
                    // Rotation is checked before the append, so a file can pass 5 MB by up to one
                    // batch.
                    RotateIfRequired(path);
                    File.AppendAllText(path, combined.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                try { Debug.WriteLine("Diagnostic logging batch failed."); } catch { }
            }
            finally
            {
                // Waiters are released even when the write failed, so CompleteApplicationRun never
                // waits on a lost batch beyond its timeout.
                for (int index = 0; index < batch.Count; index++)
                {
                    ManualResetEventSlim completion = batch[index].Completion;
                    if (completion != null)
                    {
                        try { completion.Set(); } catch { }
                    }
                }
                // When more than 256 entries were queued, this re-signals so the next loop pass
                // starts at once instead of after 500 ms.
                if (!PendingEntries.IsEmpty) WriterSignal.Set();
            }
        }

        /// <summary>
        /// Builds "yyyy-MM-dd HH:mm:ss.fff UTC [LEVEL] [run=…] [thread=N] message" plus redacted
        /// exception lines; the thread id is the caller's, since this runs before enqueueing.
        /// </summary>
        private static string BuildEntry(string level, string message, Exception ex)
        {
            var entry = new StringBuilder();
            entry.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            entry.Append(" UTC [");
            entry.Append(string.IsNullOrWhiteSpace(level) ? "INFO" : level);
            entry.Append("] [run=");
            entry.Append(RunId);
            entry.Append("] [thread=");
            entry.Append(Thread.CurrentThread.ManagedThreadId);
            entry.Append("] ");
            entry.AppendLine(SensitiveDataRedactor.Redact(message ?? string.Empty));
            Exception current = ex;
            int depth = 0;
            // Walks the outer exception and at most five inner ones, writing six levels at most.
            while (current != null && depth < 6)
            {
                entry.Append(depth == 0 ? "Exception: " : "Inner: ");
                entry.Append(current.GetType().FullName);
                entry.Append(": ");
                entry.AppendLine(SensitiveDataRedactor.Redact(current.Message ?? string.Empty));
                if (!string.IsNullOrWhiteSpace(current.StackTrace)) entry.AppendLine(SensitiveDataRedactor.Redact(current.StackTrace));
                current = current.InnerException;
                depth++;
            }
            return entry.ToString();
        }

        private static void PruneOldLogs()
        {
            try
            {
                string folder = GetLogFolder();
                DirectoryInfo directory = new DirectoryInfo(folder);
                if (!directory.Exists) return;
                // Keeps the 30 newest files by last write time and deletes the rest, and also
                // deletes any file older than 21 days; with 35 recent files, indexes 30–34 are
                // removed. Rotated files also match the pattern.
                DateTime expired = DateTime.UtcNow.AddDays(-21);
                FileInfo[] files = directory.GetFiles("client_*.log");
                Array.Sort(files, delegate(FileInfo left, FileInfo right) { return right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc); });
                for (int index = 0; index < files.Length; index++)
                {
                    if (index < 30 && files[index].LastWriteTimeUtc >= expired) continue;
                    try { files[index].Delete(); } catch { }
                }
            }
            catch { }
        }

        private static bool IsCertificationFailure(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            // "Session idle audit … FAILED" counts, and so does any text containing "FAILED TO
            // REACH COLD STATE"; "Session idle audit passed" does not.
            return message.IndexOf("FAILED TO REACH COLD STATE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (message.IndexOf("Session idle audit", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    message.IndexOf("FAILED", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void RotateIfRequired(string path)
        {
            if (!File.Exists(path)) return;
            var info = new FileInfo(path);
            if (info.Length < MaximumLogBytes) return;
            string folder = info.DirectoryName ?? GetLogFolder();
            // The old file becomes client_<date>_<HHmmss_fff>.log; if that name exists, _1, _2 and
            // so on are appended until a free name is found.
            string baseName = Path.GetFileNameWithoutExtension(path) + "_" + DateTime.UtcNow.ToString("HHmmss_fff");
            string target = Path.Combine(folder, baseName + ".log");
            int suffix = 1;
            while (File.Exists(target))
            {
                target = Path.Combine(folder, baseName + "_" + suffix + ".log");
                suffix++;
            }
            File.Move(path, target);
        }
    }
}
