/*
 * Checks a local file, then posts its bytes to each upload address in turn until one returns a
 * usable URL or a server refusal, or until the addresses run out. Every outcome, including a
 * timeout or cancellation, comes back as a FileUploadResult rather than an exception. Each upload
 * gets its own CancellationTokenSource, which carries the timeout and is kept in activeUploads
 * under sync. Cancel can therefore reach every upload in flight and mark it in userCancelled, so
 * that a cancellation is told apart from a timeout. The optional callbacks show progress at the
 * start, update it per report and hide it in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.FileTransfer
{
    /// <summary>
    /// Uploads a shared file or image over HTTP to the configured upload URL candidates, with the
    /// session's UPLOADAUTH token, and reports progress through ProgressStreamContent. Candidates
    /// are tried in order and the first 2xx reply wins, as for the profile photo upload. A reply
    /// of the form OK|type|name|url|... carries the published URL; ERR|message is a refusal.
    /// </summary>
    internal sealed class FileUploadCoordinator : IDisposable
    {
        /// <summary>
        /// One budget for the whole upload across all addresses, not one per address. For example,
        /// 30 s with three addresses gives all three 30 s in total.
        /// </summary>
        private readonly TimeSpan timeout;
        /// <summary>
        /// Compared with the file length before any request; a file exactly this size is allowed.
        /// </summary>
        private readonly long maximumBytes;
        private readonly Action<string> showProgress;
        /// <summary>
        /// The progress callbacks may be null; every use checks them first.
        /// </summary>
        private readonly Action<UploadProgressInfo> updateProgress;
        private readonly Action hideProgress;
        private readonly Func<string> usernameProvider;
        private readonly Func<string> tokenProvider;
        private readonly HttpClient httpClient;
        private readonly object sync = new object();
        /// <summary>
        /// Sources of the uploads in flight; IsUploading is true while any is listed.
        /// </summary>
        private readonly List<CancellationTokenSource> activeUploads = new List<CancellationTokenSource>();
        /// <summary>
        /// Sources that Cancel marked, so the catch in UploadAsync can report "cancelled" instead
        /// of "timed out".
        /// </summary>
        private readonly HashSet<CancellationTokenSource> userCancelled = new HashSet<CancellationTokenSource>();
        /// <summary>
        /// Once set, UploadAsync fails at once without touching the file.
        /// </summary>
        private bool disposed;

        public FileUploadCoordinator(
            TimeSpan timeout,
            long maximumBytes,
            Action<string> showProgress,
            Action<UploadProgressInfo> updateProgress,
            Action hideProgress,
            Func<string> usernameProvider,
            Func<string> tokenProvider)
        {
            this.timeout = timeout;
            this.maximumBytes = maximumBytes;
            this.showProgress = showProgress;
            this.updateProgress = updateProgress;
            this.hideProgress = hideProgress;
            this.usernameProvider = usernameProvider;
            this.tokenProvider = tokenProvider;
            // The per-upload timeout is applied through the cancellation source, so the client
            // itself never times out first.
            httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// The upload addresses, in the order they are tried; the configured endpoint candidates
        /// unless replaced.
        /// </summary>
        internal Func<IEnumerable<string>> UploadUrlCandidates { get; set; } =
            () => NetworkEndpointSettings.Current.GetFileUploadUrlCandidates();

        public bool IsUploading
        {
            // Locked because UploadAsync adds and removes entries, possibly from other threads.
            get { lock (sync) return activeUploads.Count > 0; }
        }

        public Task<FileUploadResult> UploadAsync(string filePath, string shareType)
        {
            // This two-argument form always presents progress in the composer.
            return UploadAsync(filePath, shareType, true);
        }

        /// <summary>
        /// presentProgress false keeps the main composer's progress bar out of it, for uploads
        /// made from a private chat window.
        /// </summary>
        public async Task<FileUploadResult> UploadAsync(string filePath, string shareType, bool presentProgress)
        {
            string fileName = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetFileName(filePath);
            FileUploadResult result = new FileUploadResult
            {
                OriginalFileName = fileName,
                ShareType = shareType ?? string.Empty
            };

            // Checked before the file is read, so a closed service reports its state and not a
            // file error.
            if (disposed)
                return Fail(result, "The upload service is closed.");

            FileInfo fileInfo = new FileInfo(filePath ?? string.Empty);
            if (string.IsNullOrWhiteSpace(filePath) || !fileInfo.Exists)
                return Fail(result, "The selected file was not found.");

            // The size is stored before the limit check, so a failed result for a too-large file
            // still reports how big it was.
            result.SizeBytes = fileInfo.Length;
            if (fileInfo.Length > maximumBytes)
                return Fail(result, "The file is larger than the upload limit.");

            // Both providers are read once per upload, before any request. A missing provider or a
            // null value becomes an empty header.
            string token = tokenProvider == null ? string.Empty : (tokenProvider() ?? string.Empty);
            string uploadUsername = usernameProvider == null ? string.Empty : (usernameProvider() ?? string.Empty);

            // The timer starts here, so the timeout bounds the whole loop over the addresses.
            CancellationTokenSource cancellation = new CancellationTokenSource(timeout);
            // Registered before the try, so the finally block always removes it again.
            lock (sync)
                activeUploads.Add(cancellation);

            if (presentProgress && showProgress != null)
                showProgress(fileName);

            Exception lastError = null;
            try
            {
                // Progress is created before the first await, so its reports go to the caller's
                // context; without a progress callback, null is passed on.
                Progress<UploadProgressInfo> progress = null;
                if (presentProgress && updateProgress != null)
                    progress = new Progress<UploadProgressInfo>(updateProgress);

                // The address list is read once per upload. An empty list skips the loop and
                // reports that no endpoint was available.
                foreach (string endpoint in UploadUrlCandidates())
                {
                    // Checked between addresses, so a timeout or Cancel stops the loop before the
                    // next request.
                    cancellation.Token.ThrowIfCancellationRequested();
                    try
                    {
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            // Escaped so spaces and non-ASCII text fit in a header: "my photo.png"
                            // is sent as "my%20photo.png".
                            request.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(fileName));
                            request.Headers.TryAddWithoutValidation("X-File-Type", shareType ?? string.Empty);
                            request.Headers.TryAddWithoutValidation("X-RCZ-Username", uploadUsername);
                            request.Headers.TryAddWithoutValidation("X-RCZ-Upload-Token", token);
                            // Each attempt opens a new FileStream, since a failed attempt may
                            // already have read the previous one; disposing the request disposes
                            // this content.
                            ProgressStreamContent content = new ProgressStreamContent(
                                new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read),
                                progress,
                                cancellation.Token);
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            request.Content = content;

                            // The token is passed on, so a timeout or Cancel also stops a request
                            // that is still running.
                            using (HttpResponseMessage response = await httpClient.SendAsync(request, cancellation.Token).ConfigureAwait(false))
                            {
                                string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty).Trim();
                                // Success needs both a 2xx status and a readable URL. A 2xx reply
                                // of "OK" with no URL falls through and becomes lastError with the
                                // body as its message.
                                if (response.IsSuccessStatusCode && TryReadPublishedUrl(body, out string url))
                                {
                                    result.Success = true;
                                    result.Url = url;
                                    return result;
                                }

                                // A refusal from the server itself (ERR|...) ends the attempt;
                                // trying another address of the same server would be refused too.
                                if (body.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                                    return Fail(result, body.Substring(4).Trim());

                                // Any other reply is kept as lastError and the next address is
                                // tried; for example, an empty body with status 502 gives "Upload
                                // returned HTTP 502.".
                                lastError = new InvalidOperationException(string.IsNullOrWhiteSpace(body)
                                    ? "Upload returned HTTP " + ((int)response.StatusCode) + "."
                                    : body);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer catch can classify it. HttpClient's
                        // TaskCanceledException is an OperationCanceledException, so without this
                        // the general catch below would swallow a cancelled request and move on to
                        // the next address.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Network and file errors only end this attempt; the loop goes on to the
                        // next address.
                        lastError = ex;
                        AppLogger.Error("File upload endpoint failed.", ex);
                    }
                }

                // Only the last failure's message is reported, even when several addresses failed.
                return Fail(result, lastError == null ? "No upload endpoint was available." : lastError.Message);
            }
            catch (OperationCanceledException)
            {
                bool byUser;
                // Remove returns true only if Cancel marked this source; otherwise the timeout set
                // in the source fired.
                lock (sync)
                    byUser = userCancelled.Remove(cancellation);
                return Fail(result, byUser ? "The upload was cancelled." : "The upload timed out.");
            }
            finally
            {
                // Runs on every exit, success included, so the upload always leaves activeUploads
                // and the progress bar is always hidden.
                lock (sync)
                {
                    activeUploads.Remove(cancellation);
                    userCancelled.Remove(cancellation);
                }
                // Disposed after it is unregistered; Cancel may still hold it in its copy, which
                // is why Cancel ignores ObjectDisposedException.
                cancellation.Dispose();
                if (presentProgress && hideProgress != null)
                    hideProgress();
            }
        }

        /// <summary>
        /// Cancels every upload in flight. Returns false when nothing was uploading.
        /// </summary>
        public bool Cancel(string reason)
        {
            List<CancellationTokenSource> uploads;
            lock (sync)
            {
                if (activeUploads.Count == 0)
                    return false;
                // Copied under the lock and cancelled outside it, so the lock is not held while
                // cancellation callbacks run.
                uploads = new List<CancellationTokenSource>(activeUploads);
                foreach (CancellationTokenSource upload in uploads)
                    userCancelled.Add(upload);
            }

            AppLogger.Info("File upload cancelled: " + (reason ?? string.Empty));
            foreach (CancellationTokenSource upload in uploads)
            {
                // An upload can finish and dispose its source between the copy and this call; that
                // exception is ignored.
                try { upload.Cancel(); }
                catch (ObjectDisposedException) { }
            }

            return true;
        }

        public void Dispose()
        {
            if (disposed)
                return;

            // Cancel runs first, so uploads in flight end as "cancelled"; calls made after the
            // flag is set fail at once.
            Cancel("upload service disposed");
            disposed = true;
            httpClient.Dispose();
        }

        /// <summary>
        /// Reads the published URL from OK|type|name|url|...: the fourth field when it is an
        /// absolute http(s) address, otherwise the first field that is one.
        /// </summary>
        internal static bool TryReadPublishedUrl(string body, out string url)
        {
            // The url is empty on every false return.
            url = string.Empty;
            if (string.IsNullOrWhiteSpace(body))
                return false;

            // Split keeps empty fields, so "OK|image||x" still has four parts. "OK|image|a.png|"
            // followed by an https address yields that address from index 3.
            string[] parts = body.Trim().Split('|');
            // Split returns at least one element, so parts[0] always exists; "ok" in any letter
            // case is accepted.
            if (!string.Equals(parts[0], "OK", StringComparison.OrdinalIgnoreCase))
                return false;

            if (parts.Length > 3 && IsWebUrl(parts[3]))
            {
                url = parts[3].Trim();
                return true;
            }

            // Fallback when field 3 is missing or not a web address. "OK|" followed by an http
            // address is found at index 1, while "OK" alone returns false.
            for (int index = 1; index < parts.Length; index++)
            {
                if (IsWebUrl(parts[index]))
                {
                    url = parts[index].Trim();
                    return true;
                }
            }

            return false;
        }

        private static bool IsWebUrl(string value)
        {
            Uri uri;
            // Only absolute http and https addresses count; "ftp:" addresses and relative paths
            // such as "files/a.png" are rejected.
            return Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private static FileUploadResult Fail(FileUploadResult result, string message)
        {
            result.Success = false;
            // The URL is cleared, so a failed result never carries an address.
            result.Url = string.Empty;
            result.ErrorMessage = message;
            return result;
        }
    }
}
