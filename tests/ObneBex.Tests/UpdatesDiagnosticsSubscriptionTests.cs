/*
 * Tests the update coordinator, the subscription tier, crash reports and the support bundle. The
 * coordinator tests use loopback TCP listeners to show which manifest URLs get contacted and how
 * failures appear in ClientUpdateCheckResult. They also call the download method with hand-built
 * results to reach its refusals before any request. The other three classes join the shared
 * data-folder collection, since they write under the redirected per-user folder or change
 * process-wide state such as FxManager's tier and environment variables.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Auth;
using ObneBex.Services.Diagnostics;
using ObneBex.Services.Networking;
using ObneBex.Services.Premium;
using ObneBex.Services.Updates;
using ObneBex.Services.Voice;
using Xunit;

namespace ObneBex.Tests
{
    /// <summary>
    /// The update check as far as it runs without the file server's signing key: the running
    /// version is the handshake's, only HTTPS manifests are fetched, a manifest that cannot be
    /// verified offers nothing, and a download is refused before any request unless the result
    /// describes a strictly newer, well-formed package.
    /// </summary>
    public class ClientUpdateCoordinatorTests
    {
        [Fact]
        public void AssemblyVersionIsTheHandshakeVersion()
        {
            // Parsing a three-part handshake version gives a Revision of -1, so only major, minor
            // and build are compared, and the four-part assembly version must end in 0.
            Version handshake = Version.Parse(ClientProtocolHandshake.ClientVersion);
            Version assembly = typeof(ClientUpdateCoordinator).Assembly.GetName().Version;

            Assert.Equal(handshake.Major, assembly.Major);
            Assert.Equal(handshake.Minor, assembly.Minor);
            Assert.Equal(handshake.Build, assembly.Build);
            Assert.Equal(0, assembly.Revision);
        }

        [Fact]
        public async Task PlainHttpManifestOnLoopbackIsNeverRequested()
        {
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (ClientUpdateCoordinator coordinator = new ClientUpdateCoordinator(
                    ClientProtocolHandshake.ClientVersion,
                    () => new[] { "http://127.0.0.1:" + port + "/downloads/update.json" }))
                {
                    ClientUpdateCheckResult result = await coordinator.CheckAsync(CancellationToken.None);

                    Assert.False(result.UpdateAvailable);
                    Assert.Equal(ClientProtocolHandshake.ClientVersion, result.CurrentVersion);
                    Assert.Contains("No valid HTTPS update endpoint", result.StatusMessage);
                    // Pending is false when no client ever connected, so the http URL was dropped
                    // before any request.
                    Assert.False(listener.Pending());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ManifestEndpointThatGivesNoVerifiedManifestOffersNothing()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The loopback server takes the connection and closes it, so no TLS session and no
                // signed manifest ever arrive.
                Task server = Task.Run(async () =>
                {
                    using (TcpClient accepted = await listener.AcceptTcpClientAsync())
                    {
                    }
                });

                using (ClientUpdateCoordinator coordinator = new ClientUpdateCoordinator(
                    ClientProtocolHandshake.ClientVersion,
                    () => new[] { "https://127.0.0.1:" + port + "/downloads/update.json" }))
                {
                    ClientUpdateCheckResult result = await coordinator.CheckAsync(CancellationToken.None);

                    Assert.False(result.UpdateAvailable);
                    // When the check fails, LatestVersion reports the running version, so nothing
                    // looks newer.
                    Assert.Equal(ClientProtocolHandshake.ClientVersion, result.LatestVersion);
                    Assert.StartsWith("Unable to securely reach the update server", result.StatusMessage);
                }

                // The server task only finishes after accepting a connection, so awaiting it shows
                // the client did try the HTTPS URL.
                await server;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Builds a result that passes every download check, with a newer version, an HTTPS URL, a
        /// 64-character hash and a size. Each test then changes one field.
        /// </summary>
        private static ClientUpdateCheckResult Offer(string latestVersion)
        {
            return new ClientUpdateCheckResult
            {
                CurrentVersion = ClientProtocolHandshake.ClientVersion,
                LatestVersion = latestVersion,
                UpdateAvailable = true,
                DownloadUrl = "https://127.0.0.1:1/downloads/setup.exe",
                PackageSha256 = new string('A', 64),
                PackageSizeBytes = 1024,
                InstallerFileName = "setup.exe"
            };
        }

        [Fact]
        public async Task DownloadIsRefusedUnlessTheResultIsANewerWellFormedPackage()
        {
            using (ClientUpdateCoordinator coordinator = new ClientUpdateCoordinator(
                ClientProtocolHandshake.ClientVersion,
                () => new string[0]))
            {
                ClientUpdateCheckResult equal = Offer(ClientProtocolHandshake.ClientVersion);
                ClientUpdateCheckResult plainHttp = Offer("99.0.0");
                plainHttp.DownloadUrl = "http://127.0.0.1:1/downloads/setup.exe";
                ClientUpdateCheckResult badHash = Offer("99.0.0");
                badHash.PackageSha256 = "not-a-hash";

                // Each malformed result throws InvalidDataException naming its gate: version equal
                // to the running one, a plain-HTTP URL, then a hash that is not 64 hex characters.
                InvalidDataException refused = await Assert.ThrowsAsync<InvalidDataException>(
                    () => coordinator.DownloadAndLaunchVerifiedInstallerAsync(equal, null, CancellationToken.None));
                Assert.Contains("does not describe a newer release", refused.Message);

                Assert.Contains("HTTPS", (await Assert.ThrowsAsync<InvalidDataException>(
                    () => coordinator.DownloadAndLaunchVerifiedInstallerAsync(plainHttp, null, CancellationToken.None))).Message);
                Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidDataException>(
                    () => coordinator.DownloadAndLaunchVerifiedInstallerAsync(badHash, null, CancellationToken.None))).Message);
            }
        }
    }

    /// <summary>
    /// Editions and the app's feature tier: public until the server's role or a licence says
    /// otherwise, and a licence past its expiry grants nothing.
    /// </summary>
    [Collection("Local data folder")]
    public class SubscriptionTierTests
    {
        [Fact]
        public void TierFollowsTheEditionTheRoleOrLicenceSets()
        {
            // A new manager is public.
            SubscriptionManager manager = new SubscriptionManager();
            Assert.Equal(AppEdition.Public, manager.CurrentState.Edition);
            Assert.Equal("Public", manager.GetEditionLabel());
            Assert.False(manager.CanUse(PremiumFeature.PrivateVoice));
            // A public edition caps the mic volume at 1.5, so a request for 3.0 comes back as 1.5.
            Assert.Equal(1.5, new VoiceSubscriptionProfile(manager).ClampMicVolume(3.0));

            AuthSubscriptionService service = new AuthSubscriptionService(manager);
            service.InitializePublic("alice");
            // FxManager.CurrentTier is static, and InitializePublic sets it to Free, which locks
            // the premium preset.
            Assert.Equal(AccountFeatureTier.Free, FxManager.CurrentTier);
            Assert.False(FxManager.CanUsePreset(FxManager.PresetReaperInferno));

            // The server's role "Premium": premium without an expiry.
            manager.SetPremiumEdition("alice", string.Empty, DateTime.MinValue);
            Assert.True(manager.CanUse(PremiumFeature.PrivateVoice));
            Assert.Equal("Premium", manager.GetEditionLabel());
            Assert.Equal(AccountFeatureTier.Premium, FxManager.CurrentTier);
            Assert.True(FxManager.CanUsePreset(FxManager.PresetReaperInferno));
            // A premium edition passes 3.0 through without clamping.
            Assert.Equal(3.0, new VoiceSubscriptionProfile(manager).ClampMicVolume(3.0));

            // Revoked (sign-out or any other role).
            manager.SetPublicEdition(string.Empty);
            Assert.False(manager.CanUse(PremiumFeature.PrivateVoice));
            Assert.Equal(AccountFeatureTier.Free, FxManager.CurrentTier);

            // An expired licence grants nothing.
            SubscriptionState expired = service.ApplyPremiumLicense("alice", "licence-key", DateTime.UtcNow.AddDays(-1));
            Assert.Equal(AppEdition.Premium, expired.Edition);
            // The edition still reads Premium, but IsPremiumActive is false because the expiry is
            // a day in the past. Both CanUse and the FX tier follow the active state, not the
            // edition.
            Assert.False(expired.IsPremiumActive());
            Assert.False(service.CanUse(PremiumFeature.PrivateVoice));
            Assert.Equal(AccountFeatureTier.Free, FxManager.CurrentTier);
            // The state stores a derived hash rather than the raw licence key.
            Assert.NotEqual("licence-key", expired.LicenseHash);

            // A current licence does, until it lapses.
            service.ApplyPremiumLicense("alice", "licence-key", DateTime.UtcNow.AddDays(30));
            Assert.True(service.CanUse(PremiumFeature.EnhancedVoiceFilters));
            Assert.Equal(AccountFeatureTier.Premium, FxManager.CurrentTier);

            // Initialising as public again drops the tier to Free, even though a current licence
            // was applied.
            service.InitializePublic("alice");
            Assert.Equal(AccountFeatureTier.Free, FxManager.CurrentTier);
        }
    }

    /// <summary>
    /// A UI-thread exception as App_DispatcherUnhandledException records it: one local crash
    /// report under the per-user folder, with the exception chain and no credentials.
    /// </summary>
    [Collection("Local data folder")]
    public class CrashDiagnosticsTests
    {
        [Fact]
        public void UnhandledExceptionIsWrittenAsARedactedLocalReport()
        {
            // Throws for real so both exceptions carry stack traces. The inner IOException holds a
            // token, and the outer message holds a LOGIN line with a password.
            Exception exception;
            try
            {
                try
                {
                    throw new IOException("voice refresh failed, token=tok-crash-4411");
                }
                catch (IOException inner)
                {
                    throw new InvalidOperationException("LOGIN|alice|hunter2-crash|HOME_ALICE was refused", inner);
                }
            }
            catch (InvalidOperationException thrown)
            {
                exception = thrown;
            }

            // Initialize comes first. The AppLogger.Error call writes the same log line the
            // dispatcher handler would before the report is recorded.
            CrashDiagnosticsService.Initialize();
            AppLogger.Error("Unhandled UI dispatcher exception. The application will remain open.", exception);
            // The false argument is written into the report as Terminating=False.
            string report = CrashDiagnosticsService.RecordUnhandled("WPF.DispatcherUnhandledException", exception, false);
            try
            {
                Assert.True(File.Exists(report), report);
                Assert.Equal(Path.Combine(TestLocalDataFolder.ProductFolder, "Diagnostics", "Crashes"), Path.GetDirectoryName(report));
                Assert.StartsWith("crash_", Path.GetFileName(report));
                // The dot in the source name becomes an underscore in the file name.
                Assert.Contains("_WPF_DispatcherUnhandledException_", Path.GetFileName(report));

                string text = File.ReadAllText(report);
                Assert.Contains("Source=WPF.DispatcherUnhandledException", text);
                Assert.Contains("Terminating=False", text);
                Assert.Contains("Type=System.InvalidOperationException", text);
                Assert.Contains("Type=System.IO.IOException", text);
                // Only the password field of LOGIN|user|password|... is masked, so the user name
                // stays readable.
                Assert.Contains("LOGIN|alice|[REDACTED]", text);
                Assert.DoesNotContain("hunter2-crash", text);
                Assert.DoesNotContain("tok-crash-4411", text);
            }
            finally
            {
                if (File.Exists(report)) File.Delete(report);
            }
        }
    }

    /// <summary>
    /// The Ctrl+Shift+F9 support bundle: a zip of readme, system summary, filtered log and crash
    /// reports, with passwords and tokens masked. HOME and the config folder are pointed at a
    /// temporary folder, so Desktop and Documents, the folders tried first, stay out of the real
    /// profile.
    /// </summary>
    [Collection("Local data folder")]
    public class SupportBundleTests
    {
        [Fact]
        public void BundleLeavesSecretsOut()
        {
            string home = Path.Combine(Path.GetTempPath(), "rcz-bundle-home-" + Guid.NewGuid().ToString("N"));
            // LocalApplicationData falls back to HOME/.local/share when XDG_DATA_HOME is unset.
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            // The previous values are saved so the finally block can restore them. Passing null
            // there removes a variable that was not set before.
            string previousHome = Environment.GetEnvironmentVariable("HOME");
            string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string bundle = null;
            string crashReport = null;
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                // Desktop, the first folder tried, is read from the user-dirs file under the config
                // folder: keep that in the temporary home too.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));

                string logPath = AppLogger.GetCurrentLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                // Adds one error line with a LOGIN password, one warning with a token and refresh
                // token, and one info line that the bundle should leave out.
                File.AppendAllText(logPath,
                    "2026-01-01 00:00:00.000 UTC [ERROR] connection failed after LOGIN|alice|hunter2-secret|HOME_ALICE\n" +
                    "2026-01-01 00:00:00.000 UTC [WARN] voice token=tok-zz-998877 refresh_token=rt-zz-554433\n" +
                    "2026-01-01 00:00:00.000 UTC [INFO] a chat line that is not diagnostic\n");

                string crashFolder = Path.Combine(TestLocalDataFolder.ProductFolder, "Diagnostics", "Crashes");
                Directory.CreateDirectory(crashFolder);
                crashReport = Path.Combine(crashFolder, "crash_" + Guid.NewGuid().ToString("N") + ".txt");
                // A crash report holding a bearer token and a password, which must also be masked
                // inside the bundle.
                File.WriteAllText(crashReport, "Unhandled exception\nAuthorization: Bearer abc.def.ghi\npassword=crash-pass-77\n");

                bundle = SupportBundleService.CreateBundle();

                Assert.True(File.Exists(bundle));
                // Desktop and Documents don't exist in the temporary home, so the bundle lands in
                // the app folder under the test's data folder; never in the real profile.
                Assert.True(
                    bundle.StartsWith(home, StringComparison.Ordinal) || bundle.StartsWith(TestLocalDataFolder.Root, StringComparison.Ordinal),
                    bundle);
                using (ZipArchive archive = ZipFile.OpenRead(bundle))
                {
                    string[] names = archive.Entries.Select(entry => entry.FullName).ToArray();
                    Assert.Contains("README.txt", names);
                    Assert.Contains("system-summary.txt", names);
                    Assert.Contains("diagnostic-log.txt", names);
                    Assert.Contains("crashes/" + Path.GetFileName(crashReport), names);

                    // Joins every entry's text into one string, so one DoesNotContain check per
                    // secret covers every file in the zip.
                    string all = string.Join("\n", archive.Entries.Select(entry =>
                    {
                        using (StreamReader reader = new StreamReader(entry.Open()))
                        {
                            return reader.ReadToEnd();
                        }
                    }));

                    foreach (string secret in new[] { "hunter2-secret", "tok-zz-998877", "rt-zz-554433", "abc.def.ghi", "crash-pass-77" })
                    {
                        Assert.DoesNotContain(secret, all);
                    }

                    Assert.Contains("LOGIN|alice|[REDACTED]", all);
                    // The info chat line is missing, so diagnostic-log.txt keeps only diagnostic
                    // lines.
                    Assert.DoesNotContain("a chat line that is not diagnostic", all);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", previousHome);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfigHome);
                if (bundle != null && File.Exists(bundle)) File.Delete(bundle);
                if (crashReport != null && File.Exists(crashReport)) File.Delete(crashReport);
                // Removes the temporary home along with anything the service created under it.
                Directory.Delete(home, true);
            }
        }
    }
}
