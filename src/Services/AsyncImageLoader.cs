/*
 * Turns an image reference into a frozen, downscaled WPF bitmap, trying local sources before the
 * network. A load first checks whether the string is itself a non-network local file, then a
 * process-wide table that maps uploaded-image URLs to local files. Only if neither yields bytes
 * does it build a list of HTTP(S) candidates restricted to the configured file-server host and try
 * them in order. Whatever bytes are loaded are capped at 50 MB, checked for a known image
 * signature and decoded on the thread pool. The registration table is shared static state guarded
 * by one lock; it drops entries after 24 hours without use and holds at most 512 keys.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ObneBex.Services.Configuration;

namespace ObneBex.Services
{
    /// <summary>
    /// Loads remote image bytes asynchronously and returns frozen BitmapSources that
    /// can be used safely with WPF dispatcher-bound UI elements.
    /// </summary>
    internal static class AsyncImageLoader
    {
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes. The cap applies both to local file lengths and to
        /// streamed downloads.
        /// </summary>
        private const int MaximumDownloadBytes = 50 * 1024 * 1024;
        private const int ViewerDecodePixelWidth = 2560;
        private const int ChatThumbnailDecodePixelWidth = 880;
        /// <summary>
        /// Upper bound on keys in LocalImageFiles; a single upload can take up to three keys.
        /// </summary>
        private const int MaximumLocalImageRegistrations = 512;

        /// <summary>
        /// Shared by the whole process. The infinite timeout set in CreateHttpClient leaves the
        /// caller's cancellation token as the only limit on how long a download runs.
        /// </summary>
        private static readonly HttpClient ImageHttpClient = CreateHttpClient();

        private static readonly TimeSpan LocalImageRegistrationLifetime = TimeSpan.FromHours(24);
        private static readonly object LocalImageFilesSync = new object();
        /// <summary>
        /// Keys compare case-insensitively. The table is guarded by LocalImageFilesSync, and every
        /// member with the Locked suffix expects the caller to already hold that lock.
        /// </summary>
        private static readonly Dictionary<string, LocalImageRegistration> LocalImageFiles = new Dictionary<string, LocalImageRegistration>(StringComparer.OrdinalIgnoreCase);

        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient();
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ReapersChatZone/1.0");
            client.DefaultRequestHeaders.Accept.ParseAdd("image/avif,image/webp,image/apng,image/*,*/*;q=0.8");
            return client;
        }

        /// <summary>
        /// Lets an image uploaded from this machine be shown from its local copy instead of being
        /// downloaded. The call is silently ignored when either argument is blank, the file does
        /// not exist or the path cannot be made absolute. The trimmed string is stored as given.
        /// When it parses as an absolute URI, its AbsoluteUri form and its path-and-query are
        /// stored too, so a later lookup by the full URL or by a server-relative path finds the
        /// same file.
        /// </summary>
        public static void RegisterLocalUploadedImage(string imageUrl, string localFilePath)
        {
            if (string.IsNullOrWhiteSpace(imageUrl) || string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                return;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(localFilePath);
            }
            catch
            {
                return;
            }

            RegisterLocalImageKey(imageUrl, fullPath);
            Uri uri;
            if (Uri.TryCreate(imageUrl.Trim(), UriKind.Absolute, out uri))
            {
                RegisterLocalImageKey(uri.AbsoluteUri, fullPath);
                RegisterLocalImageKey(uri.PathAndQuery, fullPath);
            }
        }

        private static void RegisterLocalImageKey(string key, string fullPath)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // Pruning before the insert means expired or deleted entries do not count toward the
            // cap.
            lock (LocalImageFilesSync)
            {
                PruneLocalImageRegistrationsLocked(DateTime.UtcNow);
                // Overwrites an existing key, so registering a URL again replaces its path and
                // restarts its 24-hour lifetime without growing the table.
                LocalImageFiles[key.Trim()] = new LocalImageRegistration
                {
                    FilePath = fullPath,
                    RegisteredUtc = DateTime.UtcNow
                };

                // The table held at most 512 entries before this insert, so removing the single
                // entry with the earliest RegisteredUtc brings it back to 512.
                if (LocalImageFiles.Count > MaximumLocalImageRegistrations)
                {
                    string oldestKey = null;
                    DateTime oldest = DateTime.MaxValue;
                    foreach (KeyValuePair<string, LocalImageRegistration> candidate in LocalImageFiles)
                    {
                        if (candidate.Value != null && candidate.Value.RegisteredUtc < oldest)
                        {
                            oldest = candidate.Value.RegisteredUtc;
                            oldestKey = candidate.Key;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(oldestKey))
                    {
                        LocalImageFiles.Remove(oldestKey);
                    }
                }
            }
        }

        /// <summary>
        /// Tries the trimmed string as a key, then the path-and-query of an absolute URL, matching
        /// the keys RegisterLocalUploadedImage writes. A hit also refreshes the entry's timestamp.
        /// </summary>
        private static bool TryReadRegisteredLocalImage(string imageUrl, out string localFilePath)
        {
            localFilePath = null;
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return false;
            }

            lock (LocalImageFilesSync)
            {
                DateTime nowUtc = DateTime.UtcNow;
                PruneLocalImageRegistrationsLocked(nowUtc);
                string normalized = imageUrl.Trim();
                if (TryGetLocalImageRegistrationLocked(normalized, nowUtc, out localFilePath))
                {
                    return true;
                }

                Uri uri;
                if (Uri.TryCreate(normalized, UriKind.Absolute, out uri) &&
                    TryGetLocalImageRegistrationLocked(uri.PathAndQuery, nowUtc, out localFilePath))
                {
                    return true;
                }
            }

            localFilePath = null;
            return false;
        }

        /// <summary>
        /// Entries are checked on read as well as during pruning: one older than 24 hours, with a
        /// blank path or whose file has since been deleted is removed and reported as a miss. On a
        /// hit RegisteredUtc is reset to now, so the lifetime slides with use and frequently shown
        /// images survive the oldest-first eviction.
        /// </summary>
        private static bool TryGetLocalImageRegistrationLocked(string key, DateTime nowUtc, out string localFilePath)
        {
            localFilePath = null;
            LocalImageRegistration registration;
            if (string.IsNullOrWhiteSpace(key) || !LocalImageFiles.TryGetValue(key, out registration) || registration == null)
            {
                return false;
            }

            if (nowUtc - registration.RegisteredUtc > LocalImageRegistrationLifetime ||
                string.IsNullOrWhiteSpace(registration.FilePath) ||
                !File.Exists(registration.FilePath))
            {
                LocalImageFiles.Remove(key);
                return false;
            }

            localFilePath = registration.FilePath;
            registration.RegisteredUtc = nowUtc;
            return true;
        }

        /// <summary>
        /// Removal waits for a second pass so the dictionary is not changed while it is enumerated,
        /// and the list is allocated only when something has expired. Each call runs File.Exists
        /// for every entry while holding the lock.
        /// </summary>
        private static void PruneLocalImageRegistrationsLocked(DateTime nowUtc)
        {
            List<string> expiredKeys = null;
            foreach (KeyValuePair<string, LocalImageRegistration> item in LocalImageFiles)
            {
                LocalImageRegistration registration = item.Value;
                if (registration == null ||
                    nowUtc - registration.RegisteredUtc > LocalImageRegistrationLifetime ||
                    string.IsNullOrWhiteSpace(registration.FilePath) ||
                    !File.Exists(registration.FilePath))
                {
                    if (expiredKeys == null)
                    {
                        expiredKeys = new List<string>();
                    }

                    expiredKeys.Add(item.Key);
                }
            }

            if (expiredKeys == null)
            {
                return;
            }

            foreach (string key in expiredKeys)
            {
                LocalImageFiles.Remove(key);
            }
        }

        public static void ClearLocalImageRegistrations()
        {
            lock (LocalImageFilesSync)
            {
                LocalImageFiles.Clear();
            }
        }

        /// <summary>
        /// The three public loaders differ only in decode width: 880 pixels for chat thumbnails,
        /// 256 for avatars and 2560 for the viewer.
        /// </summary>
        public static Task<BitmapSource> LoadChatThumbnailAsync(string imageUrl, CancellationToken cancellationToken)
        {
            return LoadImageAsync(imageUrl, ChatThumbnailDecodePixelWidth, cancellationToken);
        }

        public static Task<BitmapSource> LoadProfileAvatarAsync(string imageUrl, CancellationToken cancellationToken)
        {
            return LoadImageAsync(imageUrl, 256, cancellationToken);
        }

        public static Task<BitmapSource> LoadViewerImageAsync(string imageUrl, CancellationToken cancellationToken)
        {
            return LoadImageAsync(imageUrl, ViewerDecodePixelWidth, cancellationToken);
        }

        /// <summary>
        /// Throws ArgumentException for a blank reference and UriFormatException when no remote
        /// candidate can be built. It throws InvalidOperationException, wrapping the last error,
        /// when every source fails, InvalidDataException for a non-image payload, and
        /// OperationCanceledException on cancellation.
        /// </summary>
        private static async Task<BitmapSource> LoadImageAsync(string imageUrl, int decodePixelWidth, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                throw new ArgumentException("An image URL is required.", nameof(imageUrl));
            }

            byte[] imageBytes = null;
            Exception lastDownloadException = null;

            string directLocalFilePath;
            if (TryResolveDirectLocalImage(imageUrl, out directLocalFilePath))
            {
                try
                {
                    imageBytes = await ReadLocalFileAsync(directLocalFilePath, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastDownloadException = ex;
                    AppLogger.Error("Direct local image preview failed.", ex);
                }
            }

            string localFilePath;
            // Runs even when the direct read already produced bytes. A successful read here
            // replaces them; a failed one leaves them in place because the assignment never
            // happens.
            if (TryReadRegisteredLocalImage(imageUrl, out localFilePath))
            {
                try
                {
                    imageBytes = await ReadLocalFileAsync(localFilePath, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastDownloadException = ex;
                    AppLogger.Error("Registered local image preview failed.", ex);
                }
            }

            // Remote candidates are built only when no local source produced bytes, since building
            // them throws for references that yield no valid file-server URL.
            IEnumerable<Uri> imageUriCandidates = imageBytes != null && imageBytes.Length > 0
                ? new Uri[0]
                : BuildImageUriCandidates(imageUrl);

            foreach (Uri uri in imageUriCandidates)
            {
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if (uri.IsFile)
                    {
                        imageBytes = await ReadLocalFileAsync(uri.LocalPath, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        imageBytes = await DownloadImageAsync(uri, cancellationToken).ConfigureAwait(false);
                    }

                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastDownloadException = ex;
                    AppLogger.Error("Image download candidate failed: " + uri.AbsoluteUri + ".", ex);
                }
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                throw new InvalidOperationException("The image could not be downloaded from any configured file-server route.", lastDownloadException);
            }

            cancellationToken.ThrowIfCancellationRequested();
            ValidateImagePayload(imageBytes);

            // Decoding runs on a thread-pool thread, and the bitmap is frozen there so the UI
            // thread can use it afterwards.
            return await Task.Run(() => DecodeFrozenBitmap(imageBytes, decodePixelWidth, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts a plain existing path or a file: URI, after trimming whitespace and any
        /// surrounding double quotes. UNC and other network paths are rejected both as given and
        /// after URI parsing, so only files on local volumes are read directly. Exceptions from
        /// path handling are logged and treated as no match.
        /// </summary>
        private static bool TryResolveDirectLocalImage(string imageSource, out string localFilePath)
        {
            localFilePath = null;
            if (string.IsNullOrWhiteSpace(imageSource))
            {
                return false;
            }

            string candidate = imageSource.Trim().Trim(new char[] { '"' });
            if (IsNetworkPath(candidate))
            {
                return false;
            }

            try
            {
                if (File.Exists(candidate))
                {
                    localFilePath = Path.GetFullPath(candidate);
                    return true;
                }

                Uri uri;
                if (Uri.TryCreate(candidate, UriKind.Absolute, out uri) &&
                    uri.IsFile &&
                    !uri.IsUnc &&
                    !IsNetworkPath(uri.LocalPath) &&
                    File.Exists(uri.LocalPath))
                {
                    localFilePath = Path.GetFullPath(uri.LocalPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Direct local image source resolution failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Catches both the backslash and the forward-slash network prefix, as well as file: URIs
        /// whose host makes them UNC.
        /// </summary>
        private static bool IsNetworkPath(string path)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                return true;
            }

            Uri uri;
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsFile && uri.IsUnc;
        }

        /// <summary>
        /// Builds the ordered list of remote URLs to try. Every addition goes through
        /// AddUniqueCandidate, so anything not on the configured file-server host is dropped, and
        /// the method throws if nothing survives the first step. Example with an https base and
        /// insecure fallback off: a relative "/u/a.png" resolves to the base's https URL and gets
        /// no http twin. The canonical pass rebuilds that same URL, which the duplicate check
        /// discards, so one candidate remains.
        /// </summary>
        private static IEnumerable<Uri> BuildImageUriCandidates(string imageUrl)
        {
            List<Uri> candidates = new List<Uri>();
            string normalized = (imageUrl ?? string.Empty).Trim();

            Uri absoluteUri;
            if (Uri.TryCreate(normalized, UriKind.Absolute, out absoluteUri))
            {
                AddUniqueCandidate(candidates, absoluteUri);
            }
            else
            {
                Uri fileServerRelativeUri;
                if (Uri.TryCreate(EndpointConfigurationService.Current.FileServerBaseUrl, UriKind.Absolute, out fileServerRelativeUri) &&
                    Uri.TryCreate(fileServerRelativeUri, normalized, out absoluteUri))
                {
                    AddUniqueCandidate(candidates, absoluteUri);
                }
            }

            if (candidates.Count == 0)
            {
                throw new UriFormatException("The image address is not valid.");
            }

            // Only the candidates present before this loop are flipped, so a twin added here is
            // not flipped back. An https URL gets an http twin only when insecure fallback is
            // allowed; an http URL always gets an https twin.
            int originalCount = candidates.Count;
            for (int index = 0; index < originalCount; index++)
            {
                Uri candidate = candidates[index];
                if (!candidate.IsAbsoluteUri)
                {
                    continue;
                }

                bool isSecure = string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
                bool isInsecure = string.Equals(candidate.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);

                if (isSecure && EndpointConfigurationService.Current.AllowInsecureHttpFallback)
                {
                    UriBuilder httpBuilder = new UriBuilder(candidate);
                    httpBuilder.Scheme = Uri.UriSchemeHttp;
                    AddUniqueCandidate(candidates, httpBuilder.Uri);
                }
                else if (isInsecure)
                {
                    UriBuilder httpsBuilder = new UriBuilder(candidate);
                    httpsBuilder.Scheme = Uri.UriSchemeHttps;
                    AddUniqueCandidate(candidates, httpsBuilder.Uri);
                }
            }

            Uri fileServerBase;
            if (Uri.TryCreate(EndpointConfigurationService.Current.FileServerBaseUrl, UriKind.Absolute, out fileServerBase))
            {
                int candidateCount = candidates.Count;
                for (int index = 0; index < candidateCount; index++)
                {
                    Uri candidate = candidates[index];
                    if (candidate == null || !candidate.IsAbsoluteUri || candidate.IsFile)
                    {
                        continue;
                    }

                    // Moves each candidate's path and query onto the configured base. A URL that
                    // matched the host but used a different scheme or default port is then also
                    // tried in the base's exact form.
                    UriBuilder canonicalBuilder = new UriBuilder(fileServerBase);
                    canonicalBuilder.Path = candidate.AbsolutePath;
                    // UriBuilder adds its own leading '?', so the existing one is stripped first
                    // to avoid a doubled '?'.
                    canonicalBuilder.Query = candidate.Query.TrimStart(new char[] { '?' });

                    Uri canonicalPath = canonicalBuilder.Uri;
                    AddUniqueCandidate(candidates, canonicalPath);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Compares AbsoluteUri case-insensitively. A linear scan is enough because the list never
        /// exceeds four entries: one resolved URL, one scheme twin and up to two canonical forms.
        /// </summary>
        private static void AddUniqueCandidate(List<Uri> candidates, Uri candidate)
        {
            if (candidate == null || !IsTrustedRemoteImageUri(candidate))
            {
                return;
            }

            foreach (Uri existing in candidates)
            {
                if (string.Equals(existing.AbsoluteUri, candidate.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            candidates.Add(candidate);
        }

        /// <summary>
        /// A URI passes only if it is absolute, not a file, has no user-info, is at most 2048
        /// characters, uses http or https and names the file server's host. Ports must match unless
        /// both are their scheme's default, so an http URL on 80 is accepted against an https base
        /// on 443, which lets scheme twins through. Plain http also needs
        /// AllowInsecureHttpFallback. If the configured base is not a valid absolute URL, every URI
        /// is rejected.
        /// </summary>
        private static bool IsTrustedRemoteImageUri(Uri candidate)
        {
            if (candidate == null || !candidate.IsAbsoluteUri || candidate.IsFile || !string.IsNullOrEmpty(candidate.UserInfo))
            {
                return false;
            }

            if (candidate.AbsoluteUri.Length > 2048)
            {
                return false;
            }

            bool isHttp = string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(candidate.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            if (!isHttp)
            {
                return false;
            }

            Uri fileServer;
            if (!Uri.TryCreate(EndpointConfigurationService.Current.FileServerBaseUrl, UriKind.Absolute, out fileServer))
            {
                return false;
            }

            // && binds tighter than ||, so this reads: the host differs, or the ports differ and
            // are not both defaults.
            if (!string.Equals(candidate.Host, fileServer.Host, StringComparison.OrdinalIgnoreCase) ||
                candidate.Port != fileServer.Port &&
                (!candidate.IsDefaultPort || !fileServer.IsDefaultPort))
            {
                return false;
            }

            if (string.Equals(candidate.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !EndpointConfigurationService.Current.AllowInsecureHttpFallback)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requests only the headers first so the body can be streamed and measured. A
        /// Content-Length over the cap fails before any body is read, and the running total catches
        /// bodies that omit or understate that header. A non-success status code throws through
        /// EnsureSuccessStatusCode.
        /// </summary>
        private static async Task<byte[]> DownloadImageAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            using (HttpResponseMessage response = await ImageHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                long? contentLength = response.Content.Headers.ContentLength;
                if (contentLength.HasValue && contentLength.Value > MaximumDownloadBytes)
                {
                    throw new InvalidDataException("The image is larger than the 50 MB viewer limit.");
                }

                using (Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream destination = new MemoryStream())
                {
                    byte[] buffer = new byte[81920];
                    int totalRead = 0;
                    while (true)
                    {
                        int read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            break;
                        }

                        totalRead += read;
                        if (totalRead > MaximumDownloadBytes)
                        {
                            throw new InvalidDataException("The image is larger than the 50 MB viewer limit.");
                        }

                        await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    }

                    return destination.ToArray();
                }
            }
        }

        /// <summary>
        /// Checks the length before allocating the whole buffer, which also keeps the checked int
        /// cast in range. A file that shrinks between the length check and the read ends the loop
        /// early and raises EndOfStreamException. FileShare.Read lets other readers keep the file
        /// open during the read.
        /// </summary>
        private static async Task<byte[]> ReadLocalFileAsync(string filePath, CancellationToken cancellationToken)
        {
            FileInfo file = new FileInfo(filePath);
            if (!file.Exists)
            {
                throw new FileNotFoundException("The image file could not be found.", filePath);
            }

            if (file.Length > MaximumDownloadBytes)
            {
                throw new InvalidDataException("The image is larger than the 50 MB viewer limit.");
            }

            byte[] bytes = new byte[checked((int)file.Length)];
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    offset += read;
                }

                if (offset != bytes.Length)
                {
                    throw new EndOfStreamException("The image file ended before it was fully read.");
                }
            }

            return bytes;
        }

        /// <summary>
        /// Requires at least 8 bytes and accepts only payloads whose leading bytes match one of the
        /// five signatures named in the final error message. Anything else is read as text over its
        /// first 256 bytes, so a server error page or JSON body gets a clearer message than the
        /// generic format error.
        /// </summary>
        private static void ValidateImagePayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 8)
            {
                throw new InvalidDataException("The downloaded image payload is empty or incomplete.");
            }

            bool png = bytes.Length >= 8 &&
                       bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            bool jpeg = bytes[0] == 0xFF && bytes[1] == 0xD8;
            bool gif = bytes.Length >= 6 &&
                       bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46;
            bool bmp = bytes[0] == 0x42 && bytes[1] == 0x4D;
            bool webp = bytes.Length >= 12 &&
                        bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                        bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;

            if (png || jpeg || gif || bmp || webp)
            {
                return;
            }

            int previewLength = Math.Min(bytes.Length, 256);
            string preview = System.Text.Encoding.UTF8.GetString(bytes, 0, previewLength).TrimStart();
            if (preview.StartsWith("<", StringComparison.Ordinal) ||
                preview.StartsWith("{", StringComparison.Ordinal) ||
                preview.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                preview.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidDataException("The file server returned an HTML or JSON response instead of image bytes.");
            }

            throw new InvalidDataException("The downloaded payload is not a supported PNG, JPEG, GIF, BMP, or WebP image.");
        }

        /// <summary>
        /// OnLoad caching reads the whole stream during EndInit, which is what allows the
        /// MemoryStream to be disposed on return. Only the width is set, so the height scales to
        /// keep the aspect ratio. Freezing makes the result read-only and usable from threads other
        /// than this one.
        /// </summary>
        private static BitmapSource DecodeFrozenBitmap(byte[] imageBytes, int decodePixelWidth, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (MemoryStream stream = new MemoryStream(imageBytes, writable: false))
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.DecodePixelWidth = decodePixelWidth;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// RegisteredUtc is settable because a successful lookup refreshes it.
        /// </summary>
        private sealed class LocalImageRegistration
        {
            public string FilePath { get; set; }

            public DateTime RegisteredUtc { get; set; }
        }
    }
}
