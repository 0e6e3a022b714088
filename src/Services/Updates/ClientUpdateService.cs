/*
 * Looks up a signed update manifest over HTTPS and, on request, downloads, size-checks,
 * hash-checks and launches the installer it describes. CheckAsync tries each configured endpoint
 * in order. For each one, it checks the response headers, reads a bounded body, checks the JSON
 * shape and signature, and then copies the fields into a ClientUpdateCheckResult.
 * DownloadAndLaunchVerifiedInstallerAsync takes that result back and re-checks it against this
 * coordinator's version. It then streams the package to a .partial file while hashing it, renames
 * the file and starts it. Each operation has its own one-slot semaphore, so only one check and one
 * download run at a time, though a check and a download may overlap. Both share one HttpClient
 * with redirects off, released by Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.Updates
{
    /// <summary>
    /// Carries a check outcome to the caller and back into the download path. Because the result is
    /// mutable, TryValidateDownloadResult re-checks its fields, including CurrentVersion against
    /// the coordinator's own version.
    /// </summary>
    internal sealed class ClientUpdateCheckResult
    {
        internal string CurrentVersion { get; set; }
        internal string LatestVersion { get; set; }
        internal bool UpdateAvailable { get; set; }
        internal bool Required { get; set; }
        internal string Title { get; set; }
        internal string DownloadUrl { get; set; }
        internal string ReleaseNotes { get; set; }
        internal string PackageSha256 { get; set; }
        internal long PackageSizeBytes { get; set; }
        internal string InstallerFileName { get; set; }
        internal string StatusMessage { get; set; }
    }

    /// <summary>
    /// Wire shape of the manifest JSON. Any member marked IsRequired that is absent makes
    /// DataContractJsonSerializer throw, and DeserializeManifest converts that into
    /// InvalidDataException.
    /// </summary>
    [DataContract]
    internal sealed class ClientUpdateManifest
    {
        [DataMember(Name = "schemaVersion", IsRequired = true)]
        internal int SchemaVersion { get; set; }

        [DataMember(Name = "version", IsRequired = true)]
        internal string Version { get; set; }

        [DataMember(Name = "title", IsRequired = false, EmitDefaultValue = false)]
        internal string Title { get; set; }

        [DataMember(Name = "required", IsRequired = false, EmitDefaultValue = false)]
        internal bool Required { get; set; }

        [DataMember(Name = "downloadUrl", IsRequired = true)]
        internal string DownloadUrl { get; set; }

        [DataMember(Name = "releaseNotes", IsRequired = false, EmitDefaultValue = false)]
        internal string ReleaseNotes { get; set; }

        [DataMember(Name = "packageSha256", IsRequired = true)]
        internal string PackageSha256 { get; set; }

        [DataMember(Name = "packageSizeBytes", IsRequired = true)]
        internal long PackageSizeBytes { get; set; }

        [DataMember(Name = "installerFileName", IsRequired = true)]
        internal string InstallerFileName { get; set; }

        [DataMember(Name = "signingKeyId", IsRequired = false, EmitDefaultValue = false)]
        internal string SigningKeyId { get; set; }

        [DataMember(Name = "signatureAlgorithm", IsRequired = true)]
        internal string SignatureAlgorithm { get; set; }

        [DataMember(Name = "signature", IsRequired = true)]
        internal string Signature { get; set; }
    }

    internal sealed class ClientUpdateCoordinator : IDisposable
    {
        /// <summary>
        /// Caps on remote input. A manifest body may be at most 65,536 bytes, and a package may be
        /// at most 1,073,741,824 bytes (1 GiB).
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;
        private const int MaximumTitleLength = 120;
        private const int MaximumReleaseNotesLength = 12000;
        private const int MaximumDownloadUrlLength = 2048;
        private const int MaximumInstallerFileNameLength = 120;
        private const long MaximumPackageBytes = 1024L * 1024L * 1024L;

        /// <summary>
        /// Holds the canonical Version.ToString form, so " 1.2.3 " is stored as "1.2.3". This value
        /// feeds the User-Agent, status messages and every later comparison.
        /// </summary>
        private readonly string currentVersion;
        /// <summary>
        /// Called on each check, so the endpoint list can change between checks. Entries are tried
        /// in the order the sequence yields them.
        /// </summary>
        private readonly Func<System.Collections.Generic.IEnumerable<string>> manifestUrlProvider;
        private readonly HttpClient httpClient;
        private readonly SemaphoreSlim checkGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim downloadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Zero while live and one after Dispose. It is swapped with Interlocked so that Dispose
        /// runs its body only once.
        /// </summary>
        private int disposedValue;

        internal ClientUpdateCoordinator(
            string currentVersion,
            Func<System.Collections.Generic.IEnumerable<string>> manifestUrlProvider)
        {
            // Version.TryParse needs at least a major and a minor part, so "1" or "1.2-beta"
            // throws here.
            if (string.IsNullOrWhiteSpace(currentVersion) ||
                !Version.TryParse(currentVersion.Trim(), out Version normalizedCurrentVersion))
            {
                throw new ArgumentException("A valid current version is required.", nameof(currentVersion));
            }

            this.currentVersion = normalizedCurrentVersion.ToString();
            this.manifestUrlProvider = manifestUrlProvider ?? throw new ArgumentNullException(nameof(manifestUrlProvider));

            // With redirects not followed, a 3xx reaches IsRedirect and is refused. Every request
            // therefore stays on the host that passed TryValidateHttpsUri.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            // The client-wide timeout is off because each request links its own limit: 10 seconds
            // for a manifest and 15 minutes for a package.
            httpClient = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ReapersChatZone/" + this.currentVersion);
        }

        /// <summary>
        /// Endpoint failures do not escape. Each one is logged, the next endpoint is tried, and
        /// after the last the default result comes back with a status holding the last error. It
        /// does throw ObjectDisposedException, and it lets OperationCanceledException through when
        /// the caller's token is cancelled, because neither catch filter takes that case.
        /// </summary>
        internal async Task<ClientUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            await checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = CreateDefaultResult();
                Exception lastException = null;
                // A null sequence gets its own message. An empty sequence skips the loop with
                // lastException still null and ends with the no-valid-endpoint message.
                var manifestUrls = manifestUrlProvider();
                if (manifestUrls == null)
                {
                    result.StatusMessage = "Unable to reach update server: No valid update endpoint is configured.";
                    return result;
                }

                foreach (string rawManifestUrl in manifestUrls)
                {
                    // Bad entries are skipped. Blank entries are skipped silently, and others are
                    // logged with only their scheme and host.
                    if (!TryValidateHttpsUri(rawManifestUrl, MaximumDownloadUrlLength, out Uri manifestUri))
                    {
                        if (!string.IsNullOrWhiteSpace(rawManifestUrl))
                        {
                            AppLogger.Error("Rejected insecure or invalid update-manifest endpoint: " +
                                            SanitizeEndpointForLog(rawManifestUrl) + ".");
                        }

                        continue;
                    }

                    try
                    {
                        // The linked source fires on either the caller's token or the 10-second
                        // limit. The catch filters tell the two apart by checking the caller's
                        // token.
                        using (var endpointTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        using (var request = new HttpRequestMessage(HttpMethod.Get, manifestUri))
                        {
                            endpointTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                            // With ResponseHeadersRead the call returns once headers arrive.
                            // Status and headers are checked before any body byte is read.
                            using (HttpResponseMessage response = await httpClient
                                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, endpointTimeout.Token)
                                .ConfigureAwait(false))
                            {
                                // Gives a redirect its own message. EnsureSuccessStatusCode would
                                // otherwise reject it with a generic status error.
                                if (IsRedirect(response.StatusCode))
                                {
                                    throw new InvalidDataException("The update endpoint attempted an untrusted redirect.");
                                }

                                response.EnsureSuccessStatusCode();
                                ValidateManifestContentHeaders(response);
                                byte[] payload = await ReadBoundedContentAsync(
                                    response.Content,
                                    MaximumManifestBytes,
                                    endpointTimeout.Token)
                                    .ConfigureAwait(false);

                                // The order matters: parse, then check shape and bounds, then
                                // verify the signature. Only after all three does any manifest
                                // value reach the result.
                                ClientUpdateManifest manifest = DeserializeManifest(payload);
                                ValidateManifest(manifest);
                                // Cryptographic authentication must complete before any field is applied to
                                // the result, including Required. An invalid or unsigned manifest is rejected
                                // and cannot coerce a user interface into a mandatory-update state.
                                UpdateManifestSignatureVerifier.Verify(manifest);

                                // The return values go unchecked because ValidateManifest has
                                // already parsed manifest.Version and the constructor has already
                                // parsed currentVersion.
                                System.Version.TryParse(manifest.Version.Trim(), out Version latestVersion);
                                System.Version.TryParse(currentVersion, out Version currentSemVersion);

                                result.LatestVersion = latestVersion.ToString();
                                // Stores the absolute, escaped form, which
                                // TryValidateDownloadResult later parses again as HTTPS.
                                result.DownloadUrl = new Uri(manifest.DownloadUrl.Trim(), UriKind.Absolute).AbsoluteUri;
                                result.ReleaseNotes = NormalizeOptionalText(manifest.ReleaseNotes, MaximumReleaseNotesLength);
                                result.Title = string.IsNullOrWhiteSpace(manifest.Title)
                                    ? "Reapers Chat Zone Update"
                                    : NormalizeOptionalText(manifest.Title, MaximumTitleLength);
                                result.Required = manifest.Required;
                                result.PackageSha256 = NormalizeSha256(manifest.PackageSha256);
                                result.PackageSizeBytes = manifest.PackageSizeBytes;
                                result.InstallerFileName = NormalizeInstallerFileName(manifest.InstallerFileName);

                                // Version.CompareTo compares part by part. For example, latest
                                // 1.10.0 against current 1.9.5 gives 1, so an update is available.
                                // By contrast, 1.2 against 1.2.0 gives -1 because the missing
                                // build part ranks lower, so that case reports the latest version.
                                int comparison = latestVersion.CompareTo(currentSemVersion);
                                result.UpdateAvailable = comparison > 0;
                                result.StatusMessage = comparison > 0
                                    ? "Update available: " + currentVersion + " → " + result.LatestVersion
                                    : "You are running the latest version: " + currentVersion;

                                AppLogger.Info("Secure update manifest accepted from " + manifestUri.Host +
                                               ". LatestVersion=" + result.LatestVersion + ".");
                                return result;
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        lastException = new TimeoutException("The update server did not respond before the timeout.");
                        AppLogger.Error("Update check timed out for endpoint " + manifestUri.Host + ".", lastException);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        lastException = ex;
                        AppLogger.Error("Update check failed for endpoint " + manifestUri.Host + ".", ex);
                    }
                }

                result.StatusMessage = "Unable to securely reach the update server: " +
                                       (lastException == null
                                            ? "No valid HTTPS update endpoint is configured."
                                            : lastException.Message);
                return result;
            }
            finally
            {
                checkGate.Release();
            }
        }

        /// <summary>
        /// Writes into one folder per latest version under local application data, and returns the
        /// final path once the process has started. Any failure after validation deletes the
        /// .partial file before rethrowing.
        /// </summary>
        internal async Task<string> DownloadAndLaunchVerifiedInstallerAsync(
            ClientUpdateCheckResult result,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            await downloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!TryValidateDownloadResult(result, out Uri downloadUri, out string errorMessage))
                {
                    throw new InvalidDataException(errorMessage);
                }

                string updateRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Reapers Chat Zone",
                    "Updates",
                    result.LatestVersion);
                Directory.CreateDirectory(updateRoot);

                string finalPath = Path.Combine(updateRoot, result.InstallerFileName);
                // Bytes go to a .partial sibling, so the name at finalPath is given only to a file
                // that passed the size and hash checks. A leftover from an earlier try is removed
                // first because FileMode.CreateNew fails if the file exists.
                string temporaryPath = finalPath + ".partial";
                SafeDeleteFile(temporaryPath);

                try
                {
                    using (var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUri))
                    {
                        downloadTimeout.CancelAfter(TimeSpan.FromMinutes(15));
                        using (HttpResponseMessage response = await httpClient
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token)
                            .ConfigureAwait(false))
                        {
                            if (IsRedirect(response.StatusCode))
                            {
                                throw new InvalidDataException("The update package endpoint attempted an untrusted redirect.");
                            }

                            response.EnsureSuccessStatusCode();
                            // Only the headers are checked here. A missing Content-Length passes,
                            // and the loop below enforces the size on the bytes actually received.
                            ValidatePackageHeaders(response, result.PackageSizeBytes);

                            using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var destination = new FileStream(
                                       temporaryPath,
                                       FileMode.CreateNew,
                                       FileAccess.Write,
                                       FileShare.None,
                                       bufferSize: 80 * 1024,
                                       useAsync: true))
                            using (var sha256 = SHA256.Create())
                            {
                                byte[] buffer = new byte[80 * 1024];
                                long totalRead = 0;

                                while (true)
                                {
                                    downloadTimeout.Token.ThrowIfCancellationRequested();
                                    int read = await source.ReadAsync(
                                        buffer,
                                        0,
                                        buffer.Length,
                                        downloadTimeout.Token).ConfigureAwait(false);
                                    if (read <= 0)
                                    {
                                        break;
                                    }

                                    totalRead += read;
                                    // Checked on every chunk, before that chunk is hashed or
                                    // written. With 1,000 declared bytes, the chunk that takes the
                                    // total past 1,000 throws, so nothing beyond the declared size
                                    // reaches the file.
                                    if (totalRead > result.PackageSizeBytes || totalRead > MaximumPackageBytes)
                                    {
                                        throw new InvalidDataException("The update package exceeded its declared size.");
                                    }

                                    // Hashes as it streams, so the package is never held in memory
                                    // whole. The output buffer is null because only the final
                                    // digest is used.
                                    sha256.TransformBlock(buffer, 0, read, null, 0);
                                    await destination.WriteAsync(buffer, 0, read, downloadTimeout.Token)
                                        .ConfigureAwait(false);

                                    if (progress != null && result.PackageSizeBytes > 0)
                                    {
                                        // Integer-divided and clamped to 100. For example, 40,960
                                        // of 163,840 bytes reports 25.
                                        progress.Report((int)Math.Min(100L, totalRead * 100L / result.PackageSizeBytes));
                                    }
                                }

                                // Finishing with an empty block completes the digest, so that
                                // sha256.Hash can be read.
                                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                                await destination.FlushAsync(downloadTimeout.Token).ConfigureAwait(false);

                                // The loop only guards against too many bytes, so a body that
                                // ended early is caught here.
                                if (totalRead != result.PackageSizeBytes)
                                {
                                    throw new InvalidDataException("The update package size did not match the signed manifest.");
                                }

                                // BytesToHex produces uppercase and NormalizeSha256 stored
                                // uppercase. The comparison also ignores case.
                                string computedHash = BytesToHex(sha256.Hash);
                                if (!string.Equals(computedHash, result.PackageSha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidDataException("The update package failed SHA-256 integrity verification.");
                                }
                            }
                        }
                    }

                    // File.Move fails when the destination exists, so the old file is deleted
                    // first. If that delete fails silently, Move throws and the outer catch cleans
                    // up.
                    SafeDeleteFile(finalPath);
                    File.Move(temporaryPath, finalPath);
                    progress?.Report(100);

                    AppLogger.Info("Verified update package staged. Version=" + result.LatestVersion +
                                   "; File=" + result.InstallerFileName + ".");
                    // RecordInstallerLaunch is called before the start. The catch below calls
                    // DeletePendingReceiptAfterLaunchFailure if starting fails, so the two calls
                    // stay paired.
                    ClientUpdateStartupHealthService.RecordInstallerLaunch(result, finalPath);

                    try
                    {
                        var processStartInfo = new ProcessStartInfo
                        {
                            FileName = finalPath,
                            UseShellExecute = true,
                            WorkingDirectory = updateRoot
                        };
                        // With UseShellExecute, Process.Start can return null when no new process
                        // is created. That case is treated as a launch failure.
                        Process process = Process.Start(processStartInfo);
                        if (process == null)
                        {
                            throw new InvalidOperationException("Windows did not start the verified update installer.");
                        }
                    }
                    catch
                    {
                        ClientUpdateStartupHealthService.DeletePendingReceiptAfterLaunchFailure();
                        throw;
                    }
                    return finalPath;
                }
                catch
                {
                    // Also runs after a launch failure. By then the partial file has been renamed,
                    // so SafeDeleteFile finds no file and does nothing.
                    SafeDeleteFile(temporaryPath);
                    throw;
                }
            }
            finally
            {
                downloadGate.Release();
            }
        }

        /// <summary>
        /// Re-checks everything the download relies on before any network use, because the result
        /// object is mutable: an HTTPS URL, a newer version and the hash shape. It also checks the
        /// size range and a bare .exe filename. On success it writes the normalized filename back
        /// into result.
        /// </summary>
        private bool TryValidateDownloadResult(
            ClientUpdateCheckResult result,
            out Uri downloadUri,
            out string errorMessage)
        {
            downloadUri = null;
            errorMessage = string.Empty;

            if (result == null ||
                !TryValidateHttpsUri(result.DownloadUrl, MaximumDownloadUrlLength, out downloadUri))
            {
                errorMessage = "The update download link is missing, invalid, or not protected by HTTPS.";
                return false;
            }

            // Refuses results that no longer fit this coordinator. Examples are a result whose
            // CurrentVersion 1.0.0 reaches a coordinator on 1.1.0, or a LatestVersion that is not
            // newer even when UpdateAvailable is true.
            if (!result.UpdateAvailable ||
                !Version.TryParse(currentVersion, out Version current) ||
                !Version.TryParse(result.LatestVersion, out Version latest) ||
                !Version.TryParse(result.CurrentVersion, out Version resultCurrent) ||
                resultCurrent.CompareTo(current) != 0 ||
                latest.CompareTo(current) <= 0)
            {
                errorMessage = "The update result is stale, inconsistent, or does not describe a newer release.";
                return false;
            }

            if (!IsValidSha256(result.PackageSha256))
            {
                errorMessage = "The update manifest does not contain a valid SHA-256 package hash.";
                return false;
            }

            if (result.PackageSizeBytes < 1 || result.PackageSizeBytes > MaximumPackageBytes)
            {
                errorMessage = "The update manifest contains an invalid package size.";
                return false;
            }

            string normalizedInstaller;
            try
            {
                normalizedInstaller = NormalizeInstallerFileName(result.InstallerFileName);
            }
            catch (InvalidDataException ex)
            {
                errorMessage = ex.Message;
                return false;
            }

            result.InstallerFileName = normalizedInstaller;
            return true;
        }

        /// <summary>
        /// Example: a declared size of 5,000 with a Content-Length of 4,999 fails the first check.
        /// The range check applies only when the header is present.
        /// </summary>
        private static void ValidatePackageHeaders(HttpResponseMessage response, long expectedSize)
        {
            long? contentLength = response.Content.Headers.ContentLength;
            if (contentLength.HasValue && contentLength.Value != expectedSize)
            {
                throw new InvalidDataException("The update server returned a package with an unexpected size.");
            }

            if (contentLength.HasValue &&
                (contentLength.Value < 1 || contentLength.Value > MaximumPackageBytes))
            {
                throw new InvalidDataException("The update package size is outside the allowed range.");
            }
        }

        /// <summary>
        /// Uppercases so the stored hash takes the same form as BytesToHex output. It throws rather
        /// than returning a bool, which is how ValidateManifest uses it as a check.
        /// </summary>
        private static string NormalizeSha256(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (!IsValidSha256(normalized))
            {
                throw new InvalidDataException("The update manifest contains an invalid SHA-256 package hash.");
            }

            return normalized;
        }

        /// <summary>
        /// Requires exactly 64 ASCII hex digits, the hex length of a 32-byte SHA-256 digest.
        /// </summary>
        private static bool IsValidSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
            {
                return false;
            }

            foreach (char c in value)
            {
                bool isHex = (c >= '0' && c <= '9') ||
                             (c >= 'a' && c <= 'f') ||
                             (c >= 'A' && c <= 'F');
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Path.GetFileName strips any directory part, so a value carrying one no longer equals its
        /// trimmed form and is refused: "..\\setup.exe" gives "setup.exe". The length cap applies
        /// before trimming.
        /// </summary>
        private static string NormalizeInstallerFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumInstallerFileNameLength)
            {
                throw new InvalidDataException("The update manifest contains an invalid installer filename.");
            }

            string fileName = Path.GetFileName(value.Trim());
            if (!string.Equals(fileName, value.Trim(), StringComparison.Ordinal) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update installer filename is unsafe or unsupported.");
            }

            return fileName;
        }

        /// <summary>
        /// Writes two uppercase digits per byte, so 0x0A, 0xFF becomes "0AFF". Null or empty input
        /// gives an empty string, which never equals a 64-character hash.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Logs and swallows delete errors, so cleanup inside a catch never replaces the exception
        /// being rethrown.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not remove a stale update package file.", ex);
            }
        }

        /// <summary>
        /// Every check starts from this result, with LatestVersion equal to the current version and
        /// no download fields until a manifest is accepted.
        /// </summary>
        private ClientUpdateCheckResult CreateDefaultResult()
        {
            return new ClientUpdateCheckResult
            {
                CurrentVersion = currentVersion,
                LatestVersion = currentVersion,
                UpdateAvailable = false,
                Required = false,
                Title = "Reapers Chat Zone Update",
                StatusMessage = "You are running the latest version."
            };
        }

        /// <summary>
        /// A missing length or type header is allowed, and ReadBoundedContentAsync enforces the
        /// real size. Only the media type is compared, so parameters such as charset are ignored.
        /// </summary>
        private static void ValidateManifestContentHeaders(HttpResponseMessage response)
        {
            long? contentLength = response.Content.Headers.ContentLength;
            if (contentLength.HasValue && (contentLength.Value < 1 || contentLength.Value > MaximumManifestBytes))
            {
                throw new InvalidDataException("The update manifest size is invalid.");
            }

            string mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(mediaType) &&
                !string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mediaType, "text/json", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mediaType, "text/plain", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update endpoint returned an unsupported content type.");
            }
        }

        /// <summary>
        /// Reads in 8 KiB chunks and checks the running total before copying each one, so at most
        /// maximumBytes is buffered. With a 65,536-byte cap, a body of 65,537 bytes fails on the
        /// chunk that would cross the cap.
        /// </summary>
        private static async Task<byte[]> ReadBoundedContentAsync(
            HttpContent content,
            int maximumBytes,
            CancellationToken cancellationToken)
        {
            using (Stream source = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var destination = new MemoryStream())
            {
                byte[] buffer = new byte[8 * 1024];
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    if (destination.Length + read > maximumBytes)
                    {
                        throw new InvalidDataException("The update manifest exceeded the maximum allowed size.");
                    }

                    destination.Write(buffer, 0, read);
                }

                if (destination.Length == 0)
                {
                    throw new InvalidDataException("The update manifest was empty.");
                }

                return destination.ToArray();
            }
        }

        /// <summary>
        /// Converts parser errors into InvalidDataException, so CheckAsync logs them like any other
        /// bad manifest and moves on.
        /// </summary>
        private static ClientUpdateManifest DeserializeManifest(byte[] payload)
        {
            try
            {
                using (var stream = new MemoryStream(payload, writable: false))
                {
                    var serializer = new DataContractJsonSerializer(typeof(ClientUpdateManifest));
                    var manifest = serializer.ReadObject(stream) as ClientUpdateManifest;
                    if (manifest == null)
                    {
                        throw new SerializationException("The update manifest could not be parsed.");
                    }

                    return manifest;
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidDataContractException ||
                                       ex is FormatException)
            {
                throw new InvalidDataException("The update manifest contains invalid JSON.", ex);
            }
        }

        private static void ValidateManifest(ClientUpdateManifest manifest)
        {
            if (manifest == null)
            {
                throw new InvalidDataException("The update manifest schema is not supported.");
            }

            // Version 3 is the signed JSON artifact with package size, package SHA-256,
            // installer filename, and an RSA signature. This method validates shape and safe field boundaries.
            if (manifest.SchemaVersion != 3)
            {
                throw new InvalidDataException("The update manifest schema is not supported.");
            }

            // A version longer than 40 characters is refused before parsing.
            if (string.IsNullOrWhiteSpace(manifest.Version) ||
                manifest.Version.Length > 40 ||
                !Version.TryParse(manifest.Version.Trim(), out Version parsedVersion))
            {
                throw new InvalidDataException("The update manifest contains an invalid version.");
            }

            if (parsedVersion.Major < 0)
            {
                throw new InvalidDataException("The update version is invalid.");
            }

            if (!TryValidateHttpsUri(manifest.DownloadUrl, MaximumDownloadUrlLength, out _))
            {
                throw new InvalidDataException("The update manifest contains an invalid or insecure download URL.");
            }

            ValidateOptionalText(manifest.Title, MaximumTitleLength, "title");
            ValidateOptionalText(manifest.ReleaseNotes, MaximumReleaseNotesLength, "release notes");

            // These methods reject malformed hashes, traversal filenames, and implausible sizes even
            // before the signature is checked; the signature then protects the whole decision.
            NormalizeSha256(manifest.PackageSha256);
            if (manifest.PackageSizeBytes < 1 || manifest.PackageSizeBytes > MaximumPackageBytes)
            {
                throw new InvalidDataException("The update manifest contains an invalid package size.");
            }

            NormalizeInstallerFileName(manifest.InstallerFileName);

            // The algorithm string must match exactly, including case.
            if (!string.Equals(
                    manifest.SignatureAlgorithm,
                    "RSA-SHA256",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("The update manifest signature algorithm is invalid.");
            }

            // The signature length is capped at 2048 characters, which bounds input only;
            // verification happens separately.
            if (string.IsNullOrWhiteSpace(manifest.Signature) ||
                manifest.Signature.Length > 2048)
            {
                throw new InvalidDataException("The update manifest signature is missing or invalid.");
            }
        }

        /// <summary>
        /// Null or empty input passes. Unlike NormalizeOptionalText, this method throws on an
        /// over-long value or an embedded NUL instead of trimming or truncating.
        /// </summary>
        private static void ValidateOptionalText(string value, int maximumLength, string fieldName)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            if (value.Length > maximumLength)
            {
                throw new InvalidDataException("The update " + fieldName + " is too long.");
            }

            if (value.IndexOf('\0') >= 0)
            {
                throw new InvalidDataException("The update " + fieldName + " contains invalid characters.");
            }
        }

        /// <summary>
        /// Removes NUL characters, trims, and then truncates. For example, a 12,005-character note
        /// keeps its first 12,000, and blank input gives an empty string.
        /// </summary>
        private static string NormalizeOptionalText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized = value.Replace("\0", string.Empty).Trim();
            return normalized.Length <= maximumLength ? normalized : normalized.Substring(0, maximumLength);
        }

        /// <summary>
        /// Length is checked on the raw string before trimming. The result must be absolute HTTPS
        /// with a host and no user info or fragment, while query strings are allowed.
        /// </summary>
        private static bool TryValidateHttpsUri(string raw, int maximumLength, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > maximumLength)
            {
                return false;
            }

            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri parsed))
            {
                return false;
            }

            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo))
            {
                return false;
            }

            // Fragments are client-side only and are not part of the trusted manifest or package identity.
            if (!string.IsNullOrEmpty(parsed.Fragment))
            {
                return false;
            }

            uri = parsed;
            return true;
        }

        /// <summary>
        /// Any 3xx status, including 304, counts as a redirect.
        /// </summary>
        private static bool IsRedirect(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;
            return code >= 300 && code <= 399;
        }

        /// <summary>
        /// Keeps only the scheme and host, so the path, query and user info never reach the log.
        /// </summary>
        private static string SanitizeEndpointForLog(string value)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out Uri parsed) && !string.IsNullOrWhiteSpace(parsed.Host))
            {
                return parsed.Scheme + "://" + parsed.Host;
            }

            return "invalid endpoint";
        }

        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref disposedValue) != 0)
            {
                throw new ObjectDisposedException(nameof(ClientUpdateCoordinator));
            }
        }

        /// <summary>
        /// Later CheckAsync or download calls fail in ThrowIfDisposed. A repeated Dispose returns
        /// at once.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposedValue, 1) != 0)
            {
                return;
            }

            httpClient.Dispose();
            checkGate.Dispose();
            downloadGate.Dispose();
        }
    }
}
