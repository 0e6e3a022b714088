/*
 * Tests two start-gate stores that keep state under the per-user data folder: the
 * account-agreement acceptance marker and the update startup-health service. After repeated failed
 * starts of a launched update, the health service offers the previous installer. A module
 * initializer points XDG_DATA_HOME at a temporary root before any test runs. Every class here
 * joins one non-parallel collection, since they share that folder and the health service's static
 * in-memory state. Each class's constructor clears its files before each test.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ObneBex.Services.Auth;
using ObneBex.Services.Updates;
using Xunit;

namespace ObneBex.Tests
{
    /// <summary>
    /// Points the per-user data folder (LocalApplicationData, which on Linux follows XDG_DATA_HOME)
    /// at a fresh temporary folder for the whole test run, so the start-gate stores never touch
    /// the real profile.
    /// </summary>
    internal static class TestLocalDataFolder
    {
        /// <summary>
        /// One root for the whole test process, shared by every class in the collection, including
        /// those in the other test file.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "rcz-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// ModuleInitializer runs when the test assembly's module is first loaded, so the variable
        /// is set before product code resolves LocalApplicationData.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        /// <summary>
        /// Three GetDirectoryName calls strip the file name, then Logs, then Diagnostics. Example:
        /// &lt;folder&gt;/Diagnostics/Logs/client_x.log gives .../Logs, then .../Diagnostics, then
        /// &lt;folder&gt;.
        /// </summary>
        internal static string ProductFolder
        {
            // The client's per-user folder, as the log path names it: <folder>\Diagnostics\Logs\client_*.log.
            get { return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(AppLogger.GetCurrentLogPath()))); }
        }
    }

    /// <summary>
    /// DisableParallelization stops this collection from running alongside any other test. Classes
    /// join it by this name, including those in the crash, support-bundle and subscription tests.
    /// </summary>
    [CollectionDefinition("Local data folder", DisableParallelization = true)]
    public class LocalDataFolderCollection
    {
    }

    [Collection("Local data folder")]
    public class AccountAgreementAcceptanceStoreTests
    {
        /// <summary>
        /// The acceptance marker lives under Agreements in the product folder.
        /// </summary>
        private static string MarkerPath
        {
            get { return Path.Combine(TestLocalDataFolder.ProductFolder, "Agreements", "account-user-agreement.accepted"); }
        }

        public AccountAgreementAcceptanceStoreTests()
        {
            // Each test starts without a marker, because the data folder persists across the whole
            // run.
            if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
        }

        [Fact]
        public void RecordedVersionIsAcceptedAndOnlyThatVersion()
        {
            string error;
            // With no marker file, not even CurrentVersion counts as accepted.
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted(AccountAgreementAcceptanceStore.CurrentVersion));
            // On success the error comes back as an empty string, not null, and the marker file is
            // created.
            Assert.True(AccountAgreementAcceptanceStore.TryRecordAcceptance("2026-08-20.1", out error));
            Assert.Equal(string.Empty, error);
            Assert.True(File.Exists(MarkerPath));
            Assert.True(AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1"));
            // The match is exact: a different date fails, and so does the recorded version with a
            // trailing space, so the lookup does no trimming.
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted("2026-08-21.1"));
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1 "));
        }

        [Fact]
        public void BlankVersionIsNeverAcceptedNorRecorded()
        {
            string error;
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted("  "));
            // A whitespace-only version is refused with a non-blank error, and no marker is
            // written.
            Assert.False(AccountAgreementAcceptanceStore.TryRecordAcceptance(" ", out error));
            Assert.False(string.IsNullOrWhiteSpace(error));
            Assert.False(File.Exists(MarkerPath));
        }

        [Fact]
        public void OnlyTheMarkersFirstVersionLineCounts()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
            // A marker with no Version= line accepts nothing, even though another line carries the
            // same date.
            File.WriteAllText(MarkerPath, "Product=ObneBex" + Environment.NewLine + "AcceptedUtc=2026-08-20T00:00:00Z" + Environment.NewLine);
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1"));

            // With two Version= lines only the first is read, so 2026-01-01.1 is accepted and
            // 2026-08-20.1 is not.
            File.WriteAllText(MarkerPath, "Version=2026-01-01.1" + Environment.NewLine + "Version=2026-08-20.1" + Environment.NewLine);
            Assert.False(AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1"));
            Assert.True(AccountAgreementAcceptanceStore.IsAccepted("2026-01-01.1"));
        }
    }

    /// <summary>
    /// The update startup-health rules behind App.ShowUpdateRecoveryPromptIfRequired: a build
    /// started from a launched update that twice fails to reach the healthy checkpoint offers the
    /// verified last known-good installer, once per new failed start.
    /// </summary>
    [Collection("Local data folder")]
    public class ClientUpdateStartupHealthServiceTests
    {
        private static string UpdatesFolder
        {
            get { return Path.Combine(TestLocalDataFolder.ProductFolder, "Updates"); }
        }

        public ClientUpdateStartupHealthServiceTests()
        {
            // Deleting and recreating Updates removes the pending-launch, last-successful,
            // rollback-candidate and incomplete receipts that earlier tests left behind.
            if (Directory.Exists(UpdatesFolder)) Directory.Delete(UpdatesFolder, true);
            Directory.CreateDirectory(UpdatesFolder);
            // Clears the in-memory state left by an earlier test.
            ClientUpdateStartupHealthService.BeginCurrentStartup("0.0.0.1");
            ClientUpdateRecoveryOption ignored;
            ClientUpdateStartupHealthService.TryTakeRecoveryOption(out ignored);
        }

        /// <summary>
        /// Returns the file path and hands back the hash as upper-case hex without dashes, the form
        /// BitConverter.ToString gives once its separators are removed.
        /// </summary>
        private static string WriteInstaller(string fileName, byte[] content, out string sha256)
        {
            string path = Path.Combine(UpdatesFolder, fileName);
            File.WriteAllBytes(path, content);
            using (SHA256 hash = SHA256.Create())
            {
                sha256 = BitConverter.ToString(hash.ComputeHash(content)).Replace("-", string.Empty);
            }

            return path;
        }

        private static void RecordLaunch(string currentVersion, string targetVersion, string installerPath, string sha256)
        {
            // The package size is read from the written file, so the receipt's size matches the
            // installer on disk.
            ClientUpdateStartupHealthService.RecordInstallerLaunch(
                new ClientUpdateCheckResult
                {
                    CurrentVersion = currentVersion,
                    LatestVersion = targetVersion,
                    PackageSha256 = sha256,
                    PackageSizeBytes = new FileInfo(installerPath).Length
                },
                installerPath);
        }

        /// <summary>
        /// 1.1 was installed and reached its healthy checkpoint; then the update to 1.2 was launched.
        /// </summary>
        private static string InstallHealthyThenLaunchNext()
        {
            string sha11;
            string installer11 = WriteInstaller("setup-1.1.exe", new byte[] { 1, 2, 3, 4, 5 }, out sha11);
            RecordLaunch("1.0.0.0", "1.1.0.0", installer11, sha11);
            // Starting as the target version and then marking it healthy turns the pending receipt
            // into last-successful-update.json.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.1.0.0");
            ClientUpdateStartupHealthService.MarkCurrentStartupHealthy("1.1.0.0");
            Assert.True(File.Exists(Path.Combine(UpdatesFolder, "last-successful-update.json")));
            Assert.False(File.Exists(Path.Combine(UpdatesFolder, "pending-update-launch.json")));

            string sha12;
            string installer12 = WriteInstaller("setup-1.2.exe", new byte[] { 9, 8, 7 }, out sha12);
            // Launching 1.2 from a healthy 1.1 writes rollback-candidate.json, whose installer the
            // recovery option later names.
            RecordLaunch("1.1.0.0", "1.2.0.0", installer12, sha12);
            Assert.True(File.Exists(Path.Combine(UpdatesFolder, "rollback-candidate.json")));
            return installer11;
        }

        [Fact]
        public void NoLaunchedUpdateMeansNoPrompt()
        {
            // With no pending receipt there is nothing to count, and the out value is null when
            // the call returns false.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.0.0.0");
            ClientUpdateRecoveryOption option;
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            Assert.Null(option);
        }

        [Fact]
        public void SecondStartWithoutHealthyCheckpointOffersTheVerifiedPreviousInstallerOnce()
        {
            string installer11 = InstallHealthyThenLaunchNext();
            ClientUpdateRecoveryOption option;
            // The first start without the checkpoint does not prompt yet.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            // The second start as 1.2 without MarkCurrentStartupHealthy raises the failure count
            // to 2, the count at which an offer appears.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");

            Assert.True(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            Assert.Equal("1.1.0.0", option.Version);
            Assert.Equal(2, option.FailedStartupAttempts);
            // The installer path is reported in full form, and the file name comes from the
            // candidate.
            Assert.Equal(Path.GetFullPath(installer11), option.InstallerPath);
            Assert.Equal("setup-1.1.exe", option.InstallerFileName);
            // Taken once per start.
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));

            // A third failed start offers it again.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            // Each further failed start raises the count, here to 3, and makes one new offer
            // available.
            Assert.True(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            Assert.Equal(3, option.FailedStartupAttempts);
        }

        [Fact]
        public void HealthyCheckpointEndsTheCount()
        {
            InstallHealthyThenLaunchNext();
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            // Marking the running target healthy deletes the pending receipt, so the two later
            // starts count nothing.
            ClientUpdateStartupHealthService.MarkCurrentStartupHealthy("1.2.0.0");
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            ClientUpdateRecoveryOption option;
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            Assert.False(File.Exists(Path.Combine(UpdatesFolder, "pending-update-launch.json")));
        }

        [Fact]
        public void CheckpointForAnotherVersionIsIgnored()
        {
            InstallHealthyThenLaunchNext();
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            // A checkpoint that names a different version leaves the receipt and its count in
            // place, so the next start still reaches the offer.
            ClientUpdateStartupHealthService.MarkCurrentStartupHealthy("1.3.0.0");
            Assert.True(File.Exists(Path.Combine(UpdatesFolder, "pending-update-launch.json")));
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            ClientUpdateRecoveryOption option;
            Assert.True(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
        }

        [Fact]
        public void ChangedPreviousInstallerIsNotOffered()
        {
            string installer11 = InstallHealthyThenLaunchNext();
            // The new bytes have the same length as the old, 5 bytes, so only the SHA-256 check
            // can reject the changed installer.
            File.WriteAllBytes(installer11, new byte[] { 5, 4, 3, 2, 1 });
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            ClientUpdateRecoveryOption option;
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
        }

        [Fact]
        public void OlderRunningVersionIsNotATargetStart()
        {
            InstallHealthyThenLaunchNext();
            // Starts of 1.1 while the receipt targets 1.2 are not counted, and the receipt stays
            // pending for a later start of 1.2.
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.1.0.0");
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.1.0.0");
            ClientUpdateRecoveryOption option;
            Assert.False(ClientUpdateStartupHealthService.TryTakeRecoveryOption(out option));
            Assert.True(File.Exists(Path.Combine(UpdatesFolder, "pending-update-launch.json")));
        }

        [Fact]
        public void UnreadableReceiptVersionIsQuarantined()
        {
            // The target does not parse as a version, so the next start clears it from pending and
            // writes last-incomplete-update.json instead.
            File.WriteAllText(Path.Combine(UpdatesFolder, "pending-update-launch.json"), "{\"targetVersion\":\"not-a-version\"}");
            ClientUpdateStartupHealthService.BeginCurrentStartup("1.2.0.0");
            Assert.False(File.Exists(Path.Combine(UpdatesFolder, "pending-update-launch.json")));
            Assert.True(File.Exists(Path.Combine(UpdatesFolder, "last-incomplete-update.json")));
        }
    }
}
