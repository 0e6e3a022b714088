/*
 * Tracks one update installer launch through small JSON receipt files, so that later startups can
 * tell whether the target version ran and reached its healthy checkpoint. RecordInstallerLaunch
 * first copies the last successful receipt to a rollback-candidate file when it matches the
 * running version, then writes a pending receipt. BeginCurrentStartup reads that receipt on each
 * startup, counts starts at or above the target, moves unreadable or stale receipts to a
 * quarantine file, and may stage a recovery option; MarkCurrentStartupHealthy later promotes the
 * receipt to the successful file and deletes the pending one. Static fields under one lock carry
 * state between these calls, so BeginCurrentStartup must run earlier in the same process than
 * MarkCurrentStartupHealthy and TryTakeRecoveryOption. Every receipt is written to a temporary
 * file and then moved into place.
 */
using System;
using System.Runtime.Serialization;

namespace ObneBex.Services.Updates
{
    /// <summary>
    /// Represents a local, signed-manifest-derived record written only immediately before
    /// launching an already downloaded installer. On the next normal startup the client
    /// can determine whether the newly installed version eventually starts.
    /// </summary>
    [DataContract]
    internal sealed class ClientUpdateLaunchReceipt
    {
        /// <summary>
        /// Holds NormalizeVersion output (Version.ToString() text, or empty when unparsable);
        /// MarkCurrentStartupHealthy overwrites it with the version that actually reached the
        /// checkpoint.
        /// </summary>
        [DataMember(Name = "currentVersion")]
        internal string CurrentVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The version BeginCurrentStartup compares the running version against; in a
        /// rollback-candidate copy it is the version that was last healthy, and it becomes the
        /// recovery option's Version.
        /// </summary>
        [DataMember(Name = "targetVersion")]
        internal string TargetVersion
        {
            get;
            set;
        }

        /// <summary>
        /// When non-empty, TryValidateRecoveryInstaller requires the resolved installer path to end
        /// in exactly this file name, ignoring case.
        /// </summary>
        [DataMember(Name = "installerFileName")]
        internal string InstallerFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a full path so later checks do not depend on the working directory; recovery
        /// only accepts it when it lies under the updates folder.
        /// </summary>
        [DataMember(Name = "installerPath")]
        internal string InstallerPath
        {
            get;
            set;
        }

        /// <summary>
        /// Trimmed upper-case hex; recovery validation rejects anything whose length is not 64.
        /// </summary>
        [DataMember(Name = "packageSha256")]
        internal string PackageSha256
        {
            get;
            set;
        }

        /// <summary>
        /// Recovery validation rejects zero or negative sizes, so a receipt without a size can
        /// never become a launchable rollback.
        /// </summary>
        [DataMember(Name = "packageSizeBytes")]
        internal long PackageSizeBytes
        {
            get;
            set;
        }

        /// <summary>
        /// Written with the round-trip "O" format in UTC and parsed back to measure the 24-hour
        /// incomplete-update window.
        /// </summary>
        [DataMember(Name = "launchedUtc")]
        internal string LaunchedUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Empty until the first startup at or above TargetVersion; set while HealthyUtc is still
        /// empty, it shows that an earlier target start never reached the checkpoint.
        /// </summary>
        [DataMember(Name = "targetStartupFirstSeenUtc")]
        internal string TargetStartupFirstSeenUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Incremented once per startup at or above the target; at 2 or more, BeginCurrentStartup
        /// logs a recovery warning.
        /// </summary>
        [DataMember(Name = "targetStartupAttemptCount")]
        internal int TargetStartupAttemptCount
        {
            get;
            set;
        }

        /// <summary>
        /// Only MarkCurrentStartupHealthy fills this in; BeginCurrentStartup clears it on every
        /// target start.
        /// </summary>
        [DataMember(Name = "healthyUtc")]
        internal string HealthyUtc
        {
            get;
            set;
        }

        /// <summary>
        /// The attempt count at which a recovery option was last staged. With count 2 and this 0 an
        /// option is staged and this becomes 2; the next unconfirmed start makes the count 3, which
        /// is above 2, so it can be staged again.
        /// </summary>
        [DataMember(Name = "recoveryPromptedAttempt")]
        internal int RecoveryPromptedAttempt
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A certified package that can be launched on purpose from the startup recovery
    /// prompt. It is intentionally not launched automatically.
    /// </summary>
    internal sealed class ClientUpdateRecoveryOption
    {
        /// <summary>
        /// Copied from the rollback candidate's TargetVersion, which is the version that last
        /// passed the healthy checkpoint.
        /// </summary>
        internal string Version
        {
            get;
            set;
        }

        /// <summary>
        /// Already resolved to a full path and checked by TryValidateRecoveryInstaller when the
        /// option was built.
        /// </summary>
        internal string InstallerPath
        {
            get;
            set;
        }

        internal string InstallerFileName
        {
            get;
            set;
        }

        internal string PackageSha256
        {
            get;
            set;
        }

        internal long PackageSizeBytes
        {
            get;
            set;
        }

        /// <summary>
        /// The target-startup attempt count at the moment the option was built, kept for whoever
        /// presents the prompt.
        /// </summary>
        internal int FailedStartupAttempts
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Evaluates whether a signed apply action actually reached a healthy new build.
    /// The receipt and its JSON parsing are exact-field, typed and length-limited before
    /// any value reaches the UI or updater queue.
    /// </summary>
    internal static class ClientUpdateStartupHealthService
    {
        /// <summary>
        /// Combined with local application data and UpdatesDirectoryName both by GetReceiptPath and
        /// by the approved-folder check, so changing it moves the receipts and the allowed
        /// installer location together.
        /// </summary>
        private const string ProductDirectoryName = "Reapers Chat Zone";
        private const string UpdatesDirectoryName = "Updates";
        /// <summary>
        /// Exists between an installer launch and either a healthy checkpoint or quarantine.
        /// </summary>
        private const string PendingReceiptFileName = "pending-update-launch.json";
        /// <summary>
        /// Last receipt that reached the healthy checkpoint; PreserveRollbackCandidate copies it
        /// before the next launch.
        /// </summary>
        private const string SuccessfulReceiptFileName = "last-successful-update.json";
        /// <summary>
        /// Quarantine target for unreadable or stale pending receipts; each move replaces the
        /// previous one.
        /// </summary>
        private const string FailedReceiptFileName = "last-incomplete-update.json";
        private const string RollbackCandidateReceiptFileName = "rollback-candidate.json";
        /// <summary>
        /// A pending receipt whose target has not started within this window counts as incomplete;
        /// younger receipts are left pending.
        /// </summary>
        private static readonly TimeSpan IncompleteUpdateThreshold = TimeSpan.FromHours(24);
        private const int FailedStartupWarningThreshold = 2;
        /// <summary>
        /// Guards the three static fields below, which pass state from BeginCurrentStartup to the
        /// later calls.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// True only after BeginCurrentStartup has seen a start at or above the target;
        /// MarkCurrentStartupHealthy consumes and clears it.
        /// </summary>
        private static bool pendingTargetStartupHealth;
        /// <summary>
        /// Normalized running version recorded with the flag, which the checkpoint call must match.
        /// </summary>
        private static string pendingRunningVersion = string.Empty;
        /// <summary>
        /// Staged by BeginCurrentStartup and handed out once through TryTakeRecoveryOption.
        /// </summary>
        private static ClientUpdateRecoveryOption pendingRecoveryOption;

        /// <summary>
        /// Must be called before the installer is started; it replaces any existing pending
        /// receipt, and write errors propagate to the caller.
        /// </summary>
        internal static void RecordInstallerLaunch(ClientUpdateCheckResult result, string installerPath)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            if (string.IsNullOrWhiteSpace(installerPath))
            {
                throw new ArgumentException("Installer path is required.", "installerPath");
            }

            // Runs before the new receipt is written, so a healthy receipt for the running version
            // is preserved before this launch; its errors are only logged.
            PreserveRollbackCandidate(result.CurrentVersion);

            // Attempt counters and timestamps start empty so the next startup treats this as a
            // fresh launch; the hash is trimmed and upper-cased to match the form recovery
            // validation expects.
            ClientUpdateLaunchReceipt receipt = new ClientUpdateLaunchReceipt
            {
                CurrentVersion = NormalizeVersion(result.CurrentVersion),
                TargetVersion = NormalizeVersion(result.LatestVersion),
                InstallerFileName = System.IO.Path.GetFileName(installerPath),
                InstallerPath = System.IO.Path.GetFullPath(installerPath),
                PackageSha256 = string.IsNullOrWhiteSpace(result.PackageSha256)
                    ? string.Empty
                    : result.PackageSha256.Trim().ToUpperInvariant(),
                PackageSizeBytes = result.PackageSizeBytes,
                LaunchedUtc = DateTime.UtcNow.ToString("O"),
                TargetStartupFirstSeenUtc = string.Empty,
                TargetStartupAttemptCount = 0,
                HealthyUtc = string.Empty,
                RecoveryPromptedAttempt = 0
            };

            // GetReceiptPath also creates the updates folder if needed.
            string pendingPath = GetReceiptPath(PendingReceiptFileName);
            WriteReceiptAtomically(pendingPath, receipt);
            AppLogger.Info("Update launch receipt recorded. CurrentVersion="
                + receipt.CurrentVersion + "; TargetVersion=" + receipt.TargetVersion + ".");
        }

        /// <summary>
        /// Removes a just-written receipt only when the local process could not start
        /// the already downloaded installer. This does not affect any receipt from an
        /// earlier launch attempt because RecordInstallerLaunch has not yet returned.
        /// </summary>
        internal static void DeletePendingReceiptAfterLaunchFailure()
        {
            SafeDelete(GetReceiptPath(PendingReceiptFileName));
        }

        /// <summary>
        /// Clears the static state first, so nothing from an earlier call survives when no receipt
        /// exists or evaluation throws.
        /// </summary>
        internal static void BeginCurrentStartup(string runningVersion)
        {
            lock (SyncRoot)
            {
                pendingTargetStartupHealth = false;
                pendingRunningVersion = string.Empty;
                pendingRecoveryOption = null;
            }

            try
            {
                string pendingPath = GetReceiptPath(PendingReceiptFileName);
                ClientUpdateLaunchReceipt receipt = ReadReceipt(pendingPath);
                if (receipt == null)
                {
                    return;
                }

                Version running;
                Version target;
                // NormalizeVersion returns empty for bad input and Version.TryParse rejects empty,
                // so an unparsable running or target version leads to quarantine.
                if (!Version.TryParse(NormalizeVersion(runningVersion), out running)
                    || !Version.TryParse(NormalizeVersion(receipt.TargetVersion), out target))
                {
                    // A receipt that cannot be understood must not look successful.
                    MoveReceipt(pendingPath, GetReceiptPath(FailedReceiptFileName));
                    AppLogger.Error("Pending update receipt contained an invalid version and was quarantined.");
                    return;
                }

                // Uses >= so a version newer than the target also counts as a target startup.
                if (running.CompareTo(target) >= 0)
                {
                    // First-seen already set with no healthy time means a previous target start
                    // ended before MarkCurrentStartupHealthy ran.
                    bool repeatedTargetStartup = !string.IsNullOrWhiteSpace(receipt.TargetStartupFirstSeenUtc)
                        && string.IsNullOrWhiteSpace(receipt.HealthyUtc);
                    if (repeatedTargetStartup)
                    {
                        AppLogger.Error("Update startup health detected an unconfirmed prior target startup. RunningVersion="
                            + running + "; TargetVersion=" + target + "; PriorAttempts="
                            + receipt.TargetStartupAttemptCount + ".");
                    }

                    // Math.Max keeps a negative stored count from lowering the result; -5 becomes
                    // 1, 0 becomes 1.
                    receipt.TargetStartupAttemptCount = Math.Max(0, receipt.TargetStartupAttemptCount) + 1;
                    if (string.IsNullOrWhiteSpace(receipt.TargetStartupFirstSeenUtc))
                    {
                        receipt.TargetStartupFirstSeenUtc = DateTime.UtcNow.ToString("O");
                    }

                    receipt.HealthyUtc = string.Empty;
                    // The incremented count is saved before the flags are set, so a crash before
                    // the checkpoint still counts this start on the next launch.
                    WriteReceiptAtomically(pendingPath, receipt);
                    lock (SyncRoot)
                    {
                        pendingTargetStartupHealth = true;
                        pendingRunningVersion = running.ToString();
                    }

                    // With the threshold at 2, the first target start only logs; the second
                    // unconfirmed start logs the warning and may stage a rollback.
                    if (receipt.TargetStartupAttemptCount >= FailedStartupWarningThreshold)
                    {
                        ClientUpdateRecoveryOption option;
                        // The && short-circuit means the rollback candidate is only read and
                        // hashed when no prompt has yet been staged for this attempt count.
                        if (receipt.RecoveryPromptedAttempt < receipt.TargetStartupAttemptCount
                            && TryBuildVerifiedRollbackOption(
                                receipt.TargetStartupAttemptCount,
                                out option))
                        {
                            receipt.RecoveryPromptedAttempt = receipt.TargetStartupAttemptCount;
                            // Persists the prompted attempt so a later restart with the same count
                            // does not stage the same prompt again.
                            WriteReceiptAtomically(pendingPath, receipt);
                            lock (SyncRoot)
                            {
                                pendingRecoveryOption = option;
                            }
                        }

                        AppLogger.Error(
                            "Update startup recovery warning. The target build has started "
                            + receipt.TargetStartupAttemptCount
                            + " times without reaching the healthy-startup checkpoint. "
                            + BuildRollbackGuidance());
                    }
                    else
                    {
                        AppLogger.Info("Update target startup detected. Waiting for the healthy-startup checkpoint before certification. RunningVersion="
                            + running + "; Attempt=" + receipt.TargetStartupAttemptCount + ".");
                    }

                    // The receipt stays pending so the checkpoint can promote it.
                    return;
                }

                DateTime launched;
                // RoundtripKind keeps the UTC kind carried by the "O" text, so ToUniversalTime
                // below does not shift it.
                if (!DateTime.TryParse(receipt.LaunchedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out launched))
                {
                    MoveReceipt(pendingPath, GetReceiptPath(FailedReceiptFileName));
                    AppLogger.Error("Pending update receipt had an invalid launch timestamp and was quarantined.");
                    return;
                }

                // A launch 25 hours ago gives 25h >= 24h and is quarantined; one 3 hours ago is
                // left pending for a later startup.
                TimeSpan elapsed = DateTime.UtcNow - launched.ToUniversalTime();
                if (elapsed >= IncompleteUpdateThreshold)
                {
                    MoveReceipt(pendingPath, GetReceiptPath(FailedReceiptFileName));
                    AppLogger.Error("Update startup health INCOMPLETE. The verified installer was launched, but the target version did not start within 24 hours. RunningVersion="
                        + running + "; TargetVersion=" + target + ". " + BuildRollbackGuidance());
                    return;
                }

                AppLogger.Info("Update startup health pending. The installer was launched, but the current process is still version "
                    + running + " and target version is " + target + ".");
            }
            catch (Exception exception)
            {
                // Exceptions, including size or JSON errors from ReadReceipt, are logged and not
                // rethrown, so startup continues.
                AppLogger.Error("Update startup-health evaluation failed safely.", exception);
            }
        }

        /// <summary>
        /// Reads and clears the flags under the lock, so only the first call after
        /// BeginCurrentStartup does any work.
        /// </summary>
        internal static void MarkCurrentStartupHealthy(string runningVersion)
        {
            bool pending;
            string expectedVersion;
            lock (SyncRoot)
            {
                pending = pendingTargetStartupHealth;
                expectedVersion = pendingRunningVersion;
                pendingTargetStartupHealth = false;
                pendingRunningVersion = string.Empty;
            }

            if (!pending)
            {
                return;
            }

            try
            {
                string normalized = NormalizeVersion(runningVersion);
                // expectedVersion came from running.ToString(), the same form NormalizeVersion
                // produces, so the two strings compare directly.
                if (!string.Equals(normalized, expectedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Error("Update healthy-startup checkpoint ignored because the running version changed. Expected="
                        + expectedVersion + "; Actual=" + normalized + ".");
                    return;
                }

                string pendingPath = GetReceiptPath(PendingReceiptFileName);
                ClientUpdateLaunchReceipt receipt = ReadReceipt(pendingPath);
                if (receipt == null)
                {
                    return;
                }

                Version running;
                Version target;
                // Re-reads and re-validates the receipt because the file may have changed since
                // BeginCurrentStartup.
                if (!Version.TryParse(normalized, out running)
                    || !Version.TryParse(NormalizeVersion(receipt.TargetVersion), out target)
                    || running.CompareTo(target) < 0)
                {
                    AppLogger.Error("Update healthy-startup checkpoint could not validate the target version.");
                    return;
                }

                receipt.CurrentVersion = running.ToString();
                receipt.HealthyUtc = DateTime.UtcNow.ToString("O");
                // The successful receipt is written before the pending one is deleted; if the
                // delete fails, SafeDelete only logs and the pending file stays.
                WriteReceiptAtomically(GetReceiptPath(SuccessfulReceiptFileName), receipt);
                SafeDelete(pendingPath);
                AppLogger.Info("Update startup health PASS. RunningVersion=" + running
                    + "; TargetVersion=" + target
                    + "; HealthyCheckpointSeconds=15.");
            }
            catch (Exception exception)
            {
                AppLogger.Error("Update healthy-startup checkpoint failed safely.", exception);
            }
        }

        /// <summary>
        /// Hands the staged option out at most once; later calls return false until
        /// BeginCurrentStartup stages another.
        /// </summary>
        internal static bool TryTakeRecoveryOption(out ClientUpdateRecoveryOption option)
        {
            lock (SyncRoot)
            {
                option = pendingRecoveryOption;
                pendingRecoveryOption = null;
                return option != null;
            }
        }

        /// <summary>
        /// Never throws: failures return false with a message meant for display, and the installer
        /// is revalidated here so changes since staging are caught.
        /// </summary>
        internal static bool TryLaunchVerifiedRollback(ClientUpdateRecoveryOption option, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (option == null)
                {
                    errorMessage = "No rollback package is available.";
                    return false;
                }

                string installerPath;
                if (!TryValidateRecoveryInstaller(
                    option.InstallerPath,
                    option.InstallerFileName,
                    option.PackageSizeBytes,
                    option.PackageSha256,
                    out installerPath,
                    out errorMessage))
                {
                    return false;
                }

                // UseShellExecute lets the shell start the installer; Process.Start may return
                // null when no new process is reported, handled below.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = installerPath,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(installerPath),
                        UseShellExecute = true
                    });

                if (process == null)
                {
                    errorMessage = "Windows did not start the verified recovery installer.";
                    return false;
                }

                AppLogger.Info("Verified rollback installer launched deliberately. Version=" + option.Version + "; Installer=" + option.InstallerFileName + ".");
                return true;
            }
            catch (Exception exception)
            {
                // GetBaseException gives the innermost error message for the caller.
                errorMessage = exception.GetBaseException().Message;
                AppLogger.Error("Verified rollback launch failed safely.", exception);
                return false;
            }
        }

        /// <summary>
        /// Builds an option only from a rollback-candidate receipt that passes full installer
        /// validation; rejection is logged and returns false.
        /// </summary>
        private static bool TryBuildVerifiedRollbackOption(int failedAttempts, out ClientUpdateRecoveryOption option)
        {
            option = null;
            try
            {
                ClientUpdateLaunchReceipt receipt = ReadReceipt(
                    GetReceiptPath(RollbackCandidateReceiptFileName));
                if (receipt == null)
                {
                    return false;
                }

                string validatedPath;
                string validationError;
                if (!TryValidateRecoveryInstaller(
                    receipt.InstallerPath,
                    receipt.InstallerFileName,
                    receipt.PackageSizeBytes,
                    receipt.PackageSha256,
                    out validatedPath,
                    out validationError))
                {
                    AppLogger.Error("Rollback candidate was rejected during startup recovery: " + validationError);
                    return false;
                }

                option = new ClientUpdateRecoveryOption
                {
                    Version = NormalizeVersion(receipt.TargetVersion),
                    InstallerPath = validatedPath,
                    InstallerFileName = System.IO.Path.GetFileName(validatedPath),
                    PackageSha256 = receipt.PackageSha256,
                    PackageSizeBytes = receipt.PackageSizeBytes,
                    FailedStartupAttempts = failedAttempts
                };
                return true;
            }
            catch (Exception exception)
            {
                AppLogger.Error("Rollback candidate validation failed safely.", exception);
                return false;
            }
        }

        /// <summary>
        /// Checks run from cheap to expensive: path, location, name, existence, size, hash length,
        /// then the SHA-256 of the file contents.
        /// </summary>
        private static bool TryValidateRecoveryInstaller(string installerPath, string expectedFileName, long expectedSize, string expectedSha256, out string validatedPath, out string errorMessage)
        {
            validatedPath = string.Empty;
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(installerPath))
            {
                errorMessage = "The recovery installer path is missing.";
                return false;
            }

            // GetFullPath resolves relative and ".." segments before the folder check.
            string fullInstallerPath = System.IO.Path.GetFullPath(installerPath);
            string approvedDirectory = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductDirectoryName,
                    UpdatesDirectoryName));
            // The trailing separator stops a sibling folder whose name only starts with the
            // updates folder name from passing.
            if (!fullInstallerPath.StartsWith(
                    approvedDirectory + System.IO.Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "The recovery installer is outside the protected update staging folder.";
                return false;
            }

            // The name check is skipped when no expected name is recorded, but the .exe extension
            // is always required.
            if (!string.Equals(System.IO.Path.GetExtension(fullInstallerPath), ".exe", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(expectedFileName)
                    && !string.Equals(
                        System.IO.Path.GetFileName(fullInstallerPath),
                        expectedFileName,
                        StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = "The recovery installer filename is invalid.";
                return false;
            }

            if (!System.IO.File.Exists(fullInstallerPath))
            {
                errorMessage = "The recovery installer no longer exists.";
                return false;
            }

            System.IO.FileInfo info = new System.IO.FileInfo(fullInstallerPath);
            if (expectedSize <= 0 || info.Length != expectedSize)
            {
                errorMessage = "The recovery installer size does not match its verified receipt.";
                return false;
            }

            string normalizedHash = string.IsNullOrWhiteSpace(expectedSha256)
                ? string.Empty
                : expectedSha256.Trim().ToUpperInvariant();
            // Only the length is checked here; a value with non-hex characters cannot equal the
            // computed hash and fails below.
            if (normalizedHash.Length != 64)
            {
                errorMessage = "The recovery installer receipt does not contain a valid SHA-256 hash.";
                return false;
            }

            string actualHash;
            using (System.IO.FileStream stream = new System.IO.FileStream(
                fullInstallerPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read))
            using (System.Security.Cryptography.SHA256 sha256 =
                System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter produces dash-separated upper-case pairs; removing dashes leaves 64
                // hex characters.
                actualHash = BitConverter.ToString(sha256.ComputeHash(stream))
                    .Replace("-", string.Empty);
            }

            if (!string.Equals(actualHash, normalizedHash, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "The recovery installer failed SHA-256 verification.";
                return false;
            }

            validatedPath = fullInstallerPath;
            return true;
        }

        /// <summary>
        /// Copies the successful receipt only when its target equals the version now running,
        /// meaning that installer produced the current build. Normalization keeps the component
        /// count, so "1.2" and "1.2.0" do not match.
        /// </summary>
        private static void PreserveRollbackCandidate(string currentVersion)
        {
            try
            {
                ClientUpdateLaunchReceipt successful = ReadReceipt(GetReceiptPath(SuccessfulReceiptFileName));
                if (successful == null)
                {
                    return;
                }

                string normalizedCurrentVersion = NormalizeVersion(currentVersion);
                if (!string.Equals(
                    NormalizeVersion(successful.TargetVersion),
                    normalizedCurrentVersion,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(successful.InstallerPath)
                    || !System.IO.File.Exists(successful.InstallerPath))
                {
                    return;
                }

                System.IO.FileInfo installerInfo = new System.IO.FileInfo(successful.InstallerPath);
                // The size is only compared when a positive size was recorded; the hash is checked
                // later, when a recovery option is built.
                if (successful.PackageSizeBytes > 0
                    && installerInfo.Length != successful.PackageSizeBytes)
                {
                    return;
                }

                WriteReceiptAtomically(GetReceiptPath(RollbackCandidateReceiptFileName), successful);
                AppLogger.Info("Update rollback candidate preserved. Version="
                    + normalizedCurrentVersion + "; Installer=" + successful.InstallerFileName + ".");
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not preserve the last known-good update package for rollback readiness.", exception);
            }
        }

        /// <summary>
        /// Returns text for log messages; it checks only that the candidate installer exists, not
        /// its size or hash.
        /// </summary>
        private static string BuildRollbackGuidance()
        {
            try
            {
                ClientUpdateLaunchReceipt rollback = ReadReceipt(
                    GetReceiptPath(RollbackCandidateReceiptFileName));
                if (rollback != null
                    && !string.IsNullOrWhiteSpace(rollback.InstallerPath)
                    && System.IO.File.Exists(rollback.InstallerPath))
                {
                    return "A last known-good installer is available at: "
                        + rollback.InstallerPath;
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Rollback-candidate lookup failed safely.", exception);
            }

            return "No verified last known-good installer is currently available; use the previously installed package or support recovery media.";
        }

        /// <summary>
        /// Trims and reparses to canonical form, so " 2.01.3 " becomes "2.1.3"; unparsable or blank
        /// input becomes empty.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            Version parsed;
            if (!Version.TryParse(string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim(), out parsed))
            {
                return string.Empty;
            }

            return parsed.ToString();
        }

        /// <summary>
        /// Creates the updates folder on every call, so even reads can throw on file system errors.
        /// </summary>
        private static string GetReceiptPath(string fileName)
        {
            string updateDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductDirectoryName,
                UpdatesDirectoryName);
            System.IO.Directory.CreateDirectory(updateDirectory);
            return System.IO.Path.Combine(updateDirectory, fileName);
        }

        /// <summary>
        /// Returns null when the file is missing; an empty file or one over 32768 bytes throws
        /// InvalidDataException, and serializer errors also propagate to callers.
        /// </summary>
        private static ClientUpdateLaunchReceipt ReadReceipt(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return null;
            }

            System.IO.FileInfo info = new System.IO.FileInfo(path);
            if (info.Length < 1 || info.Length > 32 * 1024)
            {
                throw new System.IO.InvalidDataException("The update launch receipt size is invalid.");
            }

            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClientUpdateLaunchReceipt));
                return serializer.ReadObject(stream) as ClientUpdateLaunchReceipt;
            }
        }

        /// <summary>
        /// Writes a sibling .tmp file, flushes it to disk, deletes the target and moves the
        /// temporary file in place. A crash between delete and move leaves only the .tmp file,
        /// which ReadReceipt never reads.
        /// </summary>
        private static void WriteReceiptAtomically(string path, ClientUpdateLaunchReceipt receipt)
        {
            string temporaryPath = path + ".tmp";
            SafeDelete(temporaryPath);
            // CreateNew fails if the .tmp file could not be removed above, so an old temporary
            // file is never appended to.
            using (System.IO.FileStream stream = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClientUpdateLaunchReceipt));
                serializer.WriteObject(stream, receipt);
                stream.Flush(true);
            }

            SafeDelete(path);
            System.IO.File.Move(temporaryPath, path);
        }

        /// <summary>
        /// Replaces any existing destination; a missing source leaves nothing at the destination.
        /// </summary>
        private static void MoveReceipt(string sourcePath, string destinationPath)
        {
            SafeDelete(destinationPath);
            if (System.IO.File.Exists(sourcePath))
            {
                System.IO.File.Move(sourcePath, destinationPath);
            }
        }

        /// <summary>
        /// Logs and swallows delete errors so cleanup never interrupts the caller's flow.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not remove an update health receipt.", exception);
            }
        }
    }
}
