/*
 * Writes local crash reports and watches the WPF dispatcher for stalls. RecordUnhandled builds a
 * report from a process header, the exception chain and the tail of the current log. It redacts
 * the report, writes it to a temporary file, renames it into the crash folder and prunes old
 * reports, all under one lock. Initialize only prepares the folder and prunes, so RecordUnhandled
 * does not depend on it having run. UiDispatcherWatchdog posts a Background-priority probe from a
 * timer thread and times how long the dispatcher takes to run it. It logs a warning when the delay
 * reaches 280 ms, at most once every 3 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObneBex.Services.Diagnostics
{
    /// <summary>
    /// Captures local process-level failures that occur outside individual UI
    /// handlers. Reports stay on the user's device, are bounded and pruned by
    /// retention cleanup, and use the same credential redactor as logs.
    /// </summary>
    internal static class CrashDiagnosticsService
    {
        /// <summary>
        /// PruneReports keeps at most this many of the newest crash_*.txt files and deletes every
        /// report past the twentieth.
        /// </summary>
        private const int MaximumReports = 20;
        /// <summary>
        /// Cap on how much of the current log, counted back from its end, goes into a report: 128
        /// KiB, or 131,072 bytes.
        /// </summary>
        private const int MaximumLogTailBytes = 128 * 1024;
        /// <summary>
        /// Serializes RecordUnhandled, so failures raised on different threads write, rename and
        /// prune one at a time instead of interleaving.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Flag that Initialize sets atomically from 0 to 1; any value other than 0 means
        /// initialization has already been claimed.
        /// </summary>
        private static int initialized;

        /// <summary>
        /// Recomputed on every access. SupportBundleService and the runtime preflight build the
        /// same path on their own, so a change here must be made there too.
        /// </summary>
        private static string CrashFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Reapers Chat Zone",
                "Diagnostics",
                "Crashes");

        public static void Initialize()
        {
            // Exchange returns the previous value, so only the first caller, even among concurrent
            // ones, goes on to create the folder and prune.
            if (Interlocked.Exchange(ref initialized, 1) != 0)
            {
                return;
            }

            // Any failure is logged and swallowed, so a missing or locked folder never stops
            // application startup.
            try
            {
                Directory.CreateDirectory(CrashFolder);
                PruneReports();
                AppLogger.Info("Crash diagnostics initialized. Reports are local, bounded, and credential-redacted.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Crash diagnostics initialization failed safely.", ex);
            }
        }

        /// <summary>
        /// Writes a complete local crash report. Returns the report path, or an
        /// empty string if the platform could not create a local file.
        /// </summary>
        public static string RecordUnhandled(string source, Exception exception, bool isTerminating)
        {
            try
            {
                lock (SyncRoot)
                {
                    // The folder is created again here because RecordUnhandled may run before
                    // Initialize or after the folder was deleted.
                    Directory.CreateDirectory(CrashFolder);

                    // Reduces the source to letters, digits and underscores, so it can sit inside
                    // a file name; see MakeSafeFilePart.
                    string safeSource = MakeSafeFilePart(source);
                    // The name has the form crash_<UTC time to milliseconds>_<safe
                    // source>_<process id>.txt. The crash_ prefix and .txt suffix are what
                    // PruneReports and SupportBundleService match on.
                    string fileName =
                        "crash_" +
                        DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") +
                        "_" + safeSource + "_" +
                        Process.GetCurrentProcess().Id +
                        ".txt";

                    string destination = Path.Combine(CrashFolder, fileName);
                    // The report is written under a .tmp name first and then renamed, so a
                    // half-written report never matches crash_*.txt. PruneReports removes stale
                    // .tmp files after an hour.
                    string temporary = destination + ".tmp";

                    File.WriteAllText(
                        temporary,
                        BuildReport(source, exception, isTerminating),
                        new UTF8Encoding(false));

                    // File.Move throws when the destination exists, so a report that happens to
                    // share the same millisecond name is deleted first.
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }

                    File.Move(temporary, destination);
                    // Pruning runs after the new file exists, so the new report counts toward the
                    // twenty-report limit and, being newest, is kept.
                    PruneReports();
                    return destination;
                }
            }
            catch (Exception ex)
            {
                // Logging is wrapped again because this usually runs inside an unhandled-exception
                // handler, where a second throw must not escape.
                try
                {
                    AppLogger.Error("Writing the local crash report failed safely.", ex);
                }
                catch
                {
                    // The caller must not throw from an exception handler.
                }

                // An empty string is the only failure signal; callers get no exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends key=value header lines, the exception chain and the log tail. It then redacts
        /// the whole text once more, on top of the per-field redaction, so header values are
        /// covered as well.
        /// </summary>
        private static string BuildReport(string source, Exception exception, bool isTerminating)
        {
            var assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();

            var report = new StringBuilder(32 * 1024);
            report.AppendLine("REAPERS CHAT ZONE LOCAL CRASH REPORT");
            report.AppendLine("CreatedUtc=" + DateTime.UtcNow.ToString("O"));
            report.AppendLine("RunId=" + AppLogger.CurrentRunId);
            // A null source is written as Unknown instead of failing the report.
            report.AppendLine("Source=" + SensitiveDataRedactor.Redact(source ?? "Unknown"));
            report.AppendLine("Terminating=" + isTerminating);
            report.AppendLine("ProcessId=" + Process.GetCurrentProcess().Id);
            report.AppendLine("ThreadId=" + Thread.CurrentThread.ManagedThreadId);
            report.AppendLine("Application=" + (assemblyName?.Name ?? string.Empty));
            report.AppendLine("Version=" + (assemblyName?.Version?.ToString() ?? string.Empty));
            report.AppendLine("Framework=" + Environment.Version);
            report.AppendLine("OS=" + Environment.OSVersion);
            report.AppendLine("Is64BitProcess=" + Environment.Is64BitProcess);
            report.AppendLine("ProcessorCount=" + Environment.ProcessorCount);
            // Reads 0 when the working set cannot be queried, so a failing process query does not
            // lose the rest of the report.
            report.AppendLine("WorkingSetBytes=" + SafeWorkingSet());
            report.AppendLine();

            report.AppendLine("--- EXCEPTION ---");
            AppendException(report, exception);
            report.AppendLine();

            report.AppendLine("--- CURRENT LOG TAIL (REDACTED) ---");
            report.Append(ReadCurrentLogTail());
            report.AppendLine();
            report.AppendLine("--- END REPORT ---");

            return SensitiveDataRedactor.Redact(report.ToString());
        }

        /// <summary>
        /// Follows InnerException only, starting at depth 0 and stopping after depth 7, so at most
        /// 8 exceptions are written and anything deeper is left out.
        /// </summary>
        private static void AppendException(StringBuilder report, Exception exception)
        {
            if (exception == null)
            {
                report.AppendLine("No managed Exception object was supplied.");
                return;
            }

            Exception current = exception;
            int depth = 0;

            while (current != null && depth < 8)
            {
                report.AppendLine("Depth=" + depth);
                report.AppendLine("Type=" + current.GetType().FullName);
                report.AppendLine("Message=" + SensitiveDataRedactor.Redact(current.Message ?? string.Empty));
                // HResult is printed as eight hex digits of its two's-complement form; for
                // example, -1 becomes 0xFFFFFFFF.
                report.AppendLine("HResult=0x" + current.HResult.ToString("X8"));

                // An exception that was created but never thrown has no stack trace, so the
                // StackTrace block is left out for it.
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    report.AppendLine("StackTrace:");
                    report.AppendLine(SensitiveDataRedactor.Redact(current.StackTrace));
                }

                report.AppendLine();

                current = current.InnerException;
                depth++;
            }
        }

        /// <summary>
        /// Opens the log with read, write and delete sharing so the logger can keep writing or
        /// rotating it while the tail is read. Every failure is turned into a text line, so
        /// BuildReport never throws from here.
        /// </summary>
        private static string ReadCurrentLogTail()
        {
            try
            {
                string logPath = AppLogger.GetCurrentLogPath();
                if (!File.Exists(logPath))
                {
                    return "No current log file was available." + Environment.NewLine;
                }

                using (var stream = new FileStream(
                    logPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // For a 300,000-byte log the read starts at 300,000 − 131,072 = 168,928; files
                    // under the cap are read from offset 0.
                    long startPosition = Math.Max(0L, stream.Length - MaximumLogTailBytes);
                    stream.Position = startPosition;

                    // A mid-file start has no byte-order mark, so the text is decoded as UTF-8. A
                    // cut through a multibyte character garbles only the first line, which is
                    // dropped below.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
                    {
                        string text = reader.ReadToEnd();

                        // If the tail starts inside a line, remove the partial
                        // first line rather than presenting an incorrect one.
                        if (startPosition > 0)
                        {
                            int firstNewline = text.IndexOf('\n');
                            // When there is no newline, or the only one is the final character,
                            // the text is kept whole instead of being emptied.
                            if (firstNewline >= 0 && firstNewline + 1 < text.Length)
                            {
                                text = text.Substring(firstNewline + 1);
                            }
                        }

                        return SensitiveDataRedactor.Redact(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message can contain paths, so it is redacted like the log text.
                return "Unable to read current log tail: " +
                    SensitiveDataRedactor.Redact(ex.Message ?? string.Empty) +
                    Environment.NewLine;
            }
        }

        private static long SafeWorkingSet()
        {
            try
            {
                return Process.GetCurrentProcess().WorkingSet64;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Sorts reports newest-first by creation time. It deletes any report at index 20 or later,
        /// or any created more than 30 days ago. For example, with 25 reports from this week,
        /// indices 20–24, the five oldest, are removed.
        /// </summary>
        private static void PruneReports()
        {
            try
            {
                var directory = new DirectoryInfo(CrashFolder);
                if (!directory.Exists)
                {
                    return;
                }

                DateTime cutoff = DateTime.UtcNow.AddDays(-30);
                List<FileInfo> reports = directory
                    .GetFiles("crash_*.txt")
                    .OrderByDescending(file => file.CreationTimeUtc)
                    .ToList();

                for (int i = 0; i < reports.Count; i++)
                {
                    FileInfo file = reports[i];

                    if (i >= MaximumReports || file.CreationTimeUtc < cutoff)
                    {
                        TryDelete(file.FullName);
                    }
                }

                // Temporary files are removed only when last written more than an hour ago, so a
                // report still being written is unlikely to be deleted under its writer.
                foreach (FileInfo tmp in directory.GetFiles("*.tmp"))
                {
                    if (tmp.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1))
                    {
                        TryDelete(tmp.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Crash-report retention cleanup failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// Blank input becomes "unknown". Otherwise the value is trimmed, any character that is not
        /// a letter or digit becomes '_', and output stops at 40 characters. For example,
        /// "AppDomain.Unhandled" becomes "AppDomain_Unhandled". Unicode letters pass through
        /// unchanged, because char.IsLetterOrDigit is not limited to ASCII.
        /// </summary>
        private static string MakeSafeFilePart(string value)
        {
            string source = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
            var builder = new StringBuilder();

            foreach (char character in source)
            {
                if (builder.Length >= 40)
                {
                    break;
                }

                builder.Append(char.IsLetterOrDigit(character) ? character : '_');
            }

            return builder.Length == 0 ? "unknown" : builder.ToString();
        }

        /// <summary>
        /// Swallows every exception, so one locked or vanished file does not stop pruning of the
        /// rest.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // Cleanup is best effort and must never affect the application.
            }
        }
    }

    /// <summary>
    /// Detects evidence of a blocked WPF dispatcher without pumping messages or
    /// invoking any UI action from its timer thread. Warnings are threshold-based
    /// and rate-limited so a frozen interface cannot create an unbounded log.
    /// </summary>
    internal sealed class UiDispatcherWatchdog : System.IDisposable
    {
        /// <summary>
        /// A probe that takes at least 280 ms from posting to running counts as a stall.
        /// </summary>
        private const double WarningThresholdMilliseconds = 280d;
        private readonly Dispatcher dispatcher;
        private readonly Timer timer;
        /// <summary>
        /// Holds 1 while a probe is queued and not yet run. During a long freeze this stops new
        /// probes from piling up, so one measurement covers the whole stall once it ends.
        /// </summary>
        private int probePending;
        /// <summary>
        /// Stopwatch ticks recorded on the timer thread just before posting and read by the probe
        /// on the dispatcher thread.
        /// </summary>
        private long probeStartedTimestamp;
        /// <summary>
        /// Stopwatch ticks of the last logged warning; 0 means no warning has been logged yet.
        /// </summary>
        private long lastWarningTimestamp;
        private int disposed;

        public UiDispatcherWatchdog(Dispatcher dispatcher)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException(nameof(dispatcher));
            }

            this.dispatcher = dispatcher;
            // The thread-pool timer first fires after 1,500 ms and then every 1,000 ms. The
            // constructor therefore does not have to run on the dispatcher's thread.
            timer = new Timer(ProbeTimer_Tick, null, 1500, 1000);
        }

        private void ProbeTimer_Tick(object state)
        {
            // The tick is skipped after Dispose, during dispatcher shutdown, or while a probe is
            // outstanding. CompareExchange claims the pending flag atomically, so two overlapping
            // ticks cannot both post.
            if (Volatile.Read(ref disposed) != 0 ||
                dispatcher.HasShutdownStarted ||
                dispatcher.HasShutdownFinished ||
                Interlocked.CompareExchange(ref probePending, 1, 0) != 0)
            {
                return;
            }

            // The start time is stored before posting so the probe, once it runs, always finds it
            // set.
            probeStartedTimestamp = Stopwatch.GetTimestamp();

            try
            {
                // Background priority runs below input and rendering, so the probe runs only after
                // that higher-priority work drains. The measured delay therefore shows how backed
                // up the UI thread is.
                dispatcher.BeginInvoke(
                    ProbeCompletedOnDispatcher,
                    DispatcherPriority.Background);
            }
            catch
            {
                // If posting fails, the flag is cleared so a later tick can try again instead of
                // the watchdog stopping for good.
                Interlocked.Exchange(ref probePending, 0);
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. It clears the pending flag before any early return, so
        /// the next tick can always post a new probe.
        /// </summary>
        private void ProbeCompletedOnDispatcher()
        {
            long completedAt = Stopwatch.GetTimestamp();
            long startedAt = Interlocked.Read(ref probeStartedTimestamp);
            Interlocked.Exchange(ref probePending, 0);

            if (startedAt <= 0)
            {
                return;
            }

            // Converts ticks to milliseconds. For example, with a frequency of 10,000,000 and
            // 3,500,000 elapsed ticks the delay is 350 ms, which is over the threshold.
            double delayMilliseconds =
                (completedAt - startedAt) * 1000d / Stopwatch.Frequency;

            if (delayMilliseconds < WarningThresholdMilliseconds)
            {
                return;
            }

            long previousWarning = Interlocked.Read(ref lastWarningTimestamp);
            // With no earlier warning the age is treated as infinite, so the first stall is always
            // logged; after that, stalls within 3,000 ms of the last warning are dropped.
            double warningAgeMilliseconds = previousWarning <= 0
                ? double.MaxValue
                : (completedAt - previousWarning) * 1000d / Stopwatch.Frequency;

            if (warningAgeMilliseconds < 3000d)
            {
                return;
            }

            Interlocked.Exchange(ref lastWarningTimestamp, completedAt);

            // This runs on the dispatcher thread, so the window lookup reads Application.Windows
            // from the UI thread that owns it.
            string activeWindow = ResolveActiveWindowDescription();
            AppLogger.Warn(
                "UI dispatcher stall detected: " + delayMilliseconds.ToString("0") +
                " ms. Active window: " + activeWindow +
                ". This diagnostic is observational only; no UI work was forced.");
        }

        /// <summary>
        /// Returns the type name, plus the title in brackets when the title is not blank, of the
        /// first window that is both visible and active. Otherwise it returns one of the fixed
        /// fallback strings, and any exception yields "unknown".
        /// </summary>
        private static string ResolveActiveWindowDescription()
        {
            try
            {
                Application application = Application.Current;
                if (application == null)
                {
                    return "application unavailable";
                }

                WindowCollection windows = application.Windows;

                for (int index = 0; index < windows.Count; index++)
                {
                    Window window = windows[index];
                    if (window != null && window.IsVisible && window.IsActive)
                    {
                        string type = window.GetType().Name;
                        string title = (window.Title ?? string.Empty).Trim();

                        return title.Length == 0
                            ? type
                            : type + " [" + title + "]";
                    }
                }

                return "no active RCZ window";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Runs only once. Disposing the timer stops new ticks, but a probe already queued on the
        /// dispatcher still runs and can log one final warning.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            timer.Dispose();
            Interlocked.Exchange(ref probePending, 0);
        }
    }
}
