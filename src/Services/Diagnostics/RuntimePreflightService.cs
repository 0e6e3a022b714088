/*
 * Runs startup checks once per process and caches the result. The checks cover required WPF style
 * resources, writability of the application's data directories, availability of key runtime types,
 * and the executing assembly's name and version. Problems that block the application go to Errors
 * and lesser ones go to Warnings. The outcome and each warning are logged before the result is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using NAudio.Wave;

namespace ObneBex.Services.Diagnostics
{
    /// <summary>
    /// Passed depends only on Errors, so any number of warnings still counts as a pass.
    /// </summary>
    internal sealed class RuntimePreflightResult
    {
        internal RuntimePreflightResult()
        {
            Warnings = new List<string>();
            Errors = new List<string>();
        }

        internal List<string> Warnings { get; private set; }
        internal List<string> Errors { get; private set; }
        internal bool Passed { get { return Errors.Count == 0; } }
    }

    internal static class RuntimePreflightService
    {
        private static readonly object Sync = new object();
        private static bool hasRun;
        private static RuntimePreflightResult cachedResult;

        internal static RuntimePreflightResult Run(Application application)
        {
            // The lock makes concurrent callers wait for one run. Later calls return the same
            // cached object whatever application they pass, including a result computed with a
            // null application.
            lock (Sync)
            {
                if (hasRun && cachedResult != null)
                {
                    return cachedResult;
                }

                var result = new RuntimePreflightResult();
                ValidateApplicationResources(application, result);
                ValidateWritableDataDirectory(result);
                ValidateRequiredRuntimeTypes(result);
                ValidateApplicationIdentity(result);

                hasRun = true;
                cachedResult = result;

                if (result.Passed)
                {
                    AppLogger.Info("Runtime preflight passed. Warnings=" + result.Warnings.Count + ".");
                }
                else
                {
                    // All errors are joined with " | " into the message of a synthetic exception,
                    // so the single log entry carries every failure.
                    AppLogger.Error(
                        "Runtime preflight failed. Errors=" + result.Errors.Count + ", warnings=" + result.Warnings.Count + ".",
                        new InvalidOperationException(string.Join(" | ", result.Errors.ToArray())));
                }

                for (int index = 0; index < result.Warnings.Count; index++)
                {
                    AppLogger.Warn("Runtime preflight warning: " + result.Warnings[index]);
                }

                return result;
            }
        }

        /// <summary>
        /// A null application adds one error and skips the resource checks. Otherwise each key that
        /// TryFindResource cannot resolve adds its own error, so every missing style is reported.
        /// </summary>
        private static void ValidateApplicationResources(Application application, RuntimePreflightResult result)
        {
            if (application == null)
            {
                result.Errors.Add("The WPF application instance is unavailable.");
                return;
            }

            string[] requiredResources = new[]
            {
                "RczPrimaryButtonStyle",
                "RczDangerButtonStyle",
                "RczMeterShellStyle",
                "RczIncomingMeterShellStyle"
            };

            for (int index = 0; index < requiredResources.Length; index++)
            {
                string resourceKey = requiredResources[index];
                try
                {
                    if (application.TryFindResource(resourceKey) == null)
                    {
                        result.Errors.Add("Required application resource is missing: " + resourceKey + ".");
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Application resource lookup failed for " + resourceKey + ": " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Creating a directory is a side effect of each check. The crash path matches the folder
        /// that CrashDiagnosticsService writes to.
        /// </summary>
        private static void ValidateWritableDataDirectory(RuntimePreflightResult result)
        {
            string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reapers Chat Zone");
            string roamingAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Reapers Chat Zone");

            ValidateWritableDirectory(localAppData, "local application data", result);
            ValidateWritableDirectory(Path.Combine(localAppData, "Diagnostics", "Crashes"), "crash diagnostics", result);
            ValidateWritableDirectory(Path.Combine(localAppData, "Diagnostics", "Logs"), "application logs", result);
            ValidateWritableDirectory(Path.Combine(localAppData, "Updates"), "update recovery", result);
            ValidateWritableDirectory(roamingAppData, "roaming application data", result);
        }

        private static void ValidateWritableDirectory(string directory, string displayName, RuntimePreflightResult result)
        {
            try
            {
                Directory.CreateDirectory(directory);

                // A GUID name and CreateNew make sure the probe never overwrites an existing file.
                // Flush(true) forces the bytes to disk, so write failures show up here rather than
                // later.
                string probePath = Path.Combine(directory, ".runtime-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write("RCZ runtime preflight");
                    writer.Flush();
                    stream.Flush(true);
                }

                // A failure to delete the probe is also caught below and reported as the directory
                // not being writable.
                File.Delete(probePath);
            }
            catch (Exception ex)
            {
                result.Errors.Add("The " + displayName + " directory is not writable: " + ex.GetBaseException().Message);
            }
        }

        private static void ValidateRequiredRuntimeTypes(RuntimePreflightResult result)
        {
            ValidateType(typeof(HttpClient), "HTTP client runtime", result);
            ValidateType(typeof(BitmapImage), "WPF imaging runtime", result);
            ValidateType(typeof(WaveInEvent), "NAudio input runtime", result);
        }

        /// <summary>
        /// An error is added when the type reference or its Assembly is null, or when reading the
        /// assembly throws.
        /// </summary>
        private static void ValidateType(Type type, string displayName, RuntimePreflightResult result)
        {
            if (type == null)
            {
                result.Errors.Add(displayName + " is unavailable.");
                return;
            }

            try
            {
                Assembly assembly = type.Assembly;
                if (assembly == null)
                {
                    result.Errors.Add(displayName + " assembly is unavailable.");
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add(displayName + " validation failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Identity problems are only warnings, so they never make Passed false.
        /// </summary>
        private static void ValidateApplicationIdentity(RuntimePreflightResult result)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyName name = assembly.GetName();
                if (name == null || string.IsNullOrWhiteSpace(name.Name))
                {
                    result.Warnings.Add("The executing assembly identity could not be resolved.");
                    return;
                }

                if (name.Version == null)
                {
                    result.Warnings.Add("The executing assembly has no version information.");
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Application identity validation failed: " + ex.GetBaseException().Message);
            }
        }
    }
}
