/*
 * Picks the image shown for a chat user. It tries an avatar held in memory from server metadata
 * first, then a PNG cached on disk under the roaming application data folder, then a vector
 * drawing that is built once. PrimeRemoteAvatarMetadata records the server's URL and version.
 * ApplyRemoteAvatarAsync downloads the bitmap, writes it to disk with a ".meta" sidecar and raises
 * AvatarChanged, while the Resolve and HasCustomAvatar methods read the in-memory entry before
 * falling back to the disk file. One lock guards all dictionaries and lazy images, and file I/O
 * and event raising run outside it. Per-user apply epochs and a session epoch make a superseded
 * download drop its result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services
{
    /// <summary>
    /// Reaper's Chat Zone identity resolver.
    ///
    /// Every identity resolves to a custom avatar or the shared RCZ mark or avatar.
    /// Server profile metadata decides whether a custom avatar exists; a local
    /// cached copy is used while the remote image is loading.
    /// </summary>
    public static class ReaperVisualIdentity
    {
        /// <summary>
        /// One lock for the three dictionaries, the session epoch and both lazily built images.
        /// Every read and write of them takes it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Decoded disk images keyed by full file path, compared case-insensitively. Each is stored
        /// with the file's last-write time, so a rewritten file is decoded again.
        /// </summary>
        private static readonly Dictionary<string, CachedAvatar> AvatarCache =
            new Dictionary<string, CachedAvatar>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Server-side state per username, compared case-insensitively. An entry here takes
        /// precedence over the disk file in every Resolve method and in HasCustomAvatar.
        /// </summary>
        private static readonly Dictionary<string, RemoteAvatar> RemoteAvatars =
            new Dictionary<string, RemoteAvatar>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-user counter bumped by each apply, promote or remove. An async apply writes its
        /// result only if the counter still holds the value it took at the start.
        /// </summary>
        private static readonly Dictionary<string, long> RemoteAvatarApplyEpochs =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bumped by InvalidateRemoteAvatarLoads. Any apply that began under an older value
        /// discards its result.
        /// </summary>
        private static long remoteAvatarSessionEpoch;
        private static ImageSource avatarFallbackImage;

        private static ImageSource professionalMarkImage;

        /// <summary>
        /// Raised with the trimmed username, or an empty string. After ApplyRemoteAvatarAsync it
        /// runs on whatever thread the ConfigureAwait(false) continuation resumed on, so handlers
        /// may not be on the UI thread.
        /// </summary>
        internal static event Action<string> AvatarChanged;

        public static ImageSource ProfessionalMarkImage
        {
            get
            {
                lock (SyncRoot)
                {
                    // Built under the lock, so only one instance is created. If creation fails,
                    // null is stored and returned, and the next read tries again. The accent
                    // colour is captured at first creation and later skin changes do not update
                    // the cached image.
                    if (professionalMarkImage == null)
                        professionalMarkImage = CreateProfessionalMarkDrawing();

                    return professionalMarkImage;
                }
            }
        }

        /// <summary>
        /// Same lazy, retry-on-null pattern as ProfessionalMarkImage, for the default avatar
        /// drawing.
        /// </summary>
        public static ImageSource AvatarFallbackImage
        {
            get
            {
                lock (SyncRoot)
                {
                    if (avatarFallbackImage == null)
                        avatarFallbackImage = CreateProfessionalAvatarDrawing();

                    return avatarFallbackImage;
                }
            }
        }

        /// <summary>Professional vector RCZ mark, not a user-controlled emoji/image.</summary>
        private static ImageSource CreateProfessionalMarkDrawing()
        {
            try
            {
                var group = new DrawingGroup();

                // Accent colours are read from RczSkinManager only when this runs, so the frozen
                // result keeps them.
                var ink = new SolidColorBrush(RczSkinManager
                    .CurrentAccentPrimaryColor);
                var accentInk = new SolidColorBrush(RczSkinManager
                    .AccentPrimaryWithAlpha(150));
                var hot = new SolidColorBrush(Color.FromRgb(0xFF, 0x3E, 0x9B));

                // R mark.
                group.Children.Add(new GeometryDrawing(
                    ink,
                    null,
                    Geometry.Parse("M8,14 L25,14 C34,14 39,18 39,26 C39,32 35,36 29,37 L41,50 L31,50 L21,38 L16,38 L16,50 L8,50 Z M16,21 L16,31 L24,31 C29,31 31,29 31,26 C31,23 29,21 24,21 Z")));

                // C as one continuous ring shape.
                group.Children.Add(new GeometryDrawing(
                    ink,
                    null,
                    Geometry.Parse("M59,14 C47,14 41,21 41,32 C41,43 48,50 59,50 C66,50 71,47 74,43 L68,38 C66,41 63,43 59,43 C53,43 49,39 49,32 C49,25 53,21 59,21 C63,21 66,23 68,26 L74,21 C71,17 66,14 59,14 Z")));

                // Z in the highlight color.
                group.Children.Add(new GeometryDrawing(
                    hot,
                    null,
                    Geometry.Parse("M76,14 L94,14 L94,21 L84,43 L95,43 L95,50 L74,50 L74,44 L84,21 L76,21 Z")));

                // Accent underline.
                group.Children.Add(new GeometryDrawing(
                    null,
                    new Pen(accentInk, 1.2),
                    Geometry.Parse("M9,55 L91,55")));

                // Freezing makes the drawing immutable so the cached instance can be shared across
                // threads. The CanFreeze check avoids the exception Freeze throws on an
                // unfreezable object.
                if (group.CanFreeze && !group.IsFrozen)
                    group.Freeze();

                var image = new DrawingImage(group);
                if (image.CanFreeze && !image.IsFrozen)
                    image.Freeze();

                return image;
            }
            catch (Exception ex)
            {
                // Failure returns null, which the property getter stores and retries later.
                AppLogger.Error("Professional RCZ vector mark creation failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the default avatar in a roughly 64-unit space: a filled, accent-outlined circle
        /// of radius 29 centred at (32,32), with filled paths layered on top in the order added,
        /// later ones painting over earlier ones.
        /// </summary>
        private static ImageSource CreateProfessionalAvatarDrawing()
        {
            try
            {
                var group = new DrawingGroup();

                var field = new SolidColorBrush(Color.FromRgb(0x07, 0x11, 0x18));
                var panel = new SolidColorBrush(Color.FromRgb(0x0C, 0x1E, 0x28));
                var ink = new SolidColorBrush(Color.FromRgb(0x03, 0x07, 0x0A));
                var accent = new SolidColorBrush(RczSkinManager
                    .CurrentAccentPrimaryColor);
                var hot = new SolidColorBrush(Color.FromRgb(0xFF, 0x3E, 0x9B));

                group.Children.Add(new GeometryDrawing(
                    field,
                    new Pen(new SolidColorBrush(RczSkinManager
                        .AccentPrimaryWithAlpha(120)), 1.2),
                    new EllipseGeometry(new Point(32, 32), 29, 29)));

                group.Children.Add(new GeometryDrawing(
                    panel,
                    new Pen(new SolidColorBrush(RczSkinManager
                        .AccentPrimaryWithAlpha(190)), 1.15),
                    Geometry.Parse("M32,8 C21,11 14,22 13,35 C13,46 20,54 32,58 C44,54 51,46 51,35 C50,22 43,11 32,8 Z")));

                group.Children.Add(new GeometryDrawing(
                    ink,
                    null,
                    Geometry.Parse("M22,30 C24,23 27,20 32,20 C37,20 40,23 42,30 L39,42 C37,47 27,47 25,42 Z")));

                group.Children.Add(new GeometryDrawing(
                    accent,
                    null,
                    Geometry.Parse("M24,31 L30,29 L28,33 L23,34 Z")));
                group.Children.Add(new GeometryDrawing(
                    hot,
                    null,
                    Geometry.Parse("M40,31 L34,29 L36,33 L41,34 Z")));
                group.Children.Add(new GeometryDrawing(
                    new SolidColorBrush(RczSkinManager
                        .AccentPrimaryWithAlpha(175)),
                    null,
                    Geometry.Parse("M26,49 C29,51 35,51 38,49 L36,53 L28,53 Z")));

                // Frozen for the same cross-thread sharing reason as the mark drawing.
                if (group.CanFreeze && !group.IsFrozen)
                    group.Freeze();

                var image = new DrawingImage(group);

                if (image.CanFreeze && !image.IsFrozen)
                    image.Freeze();

                return image;
            }
            catch (Exception ex)
            {
                // Returns null on failure. AvatarFallbackImage then returns null until a later
                // attempt succeeds.
                AppLogger.Error("Professional default avatar creation failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Never returns null unless the fallback drawing itself failed. Order: the in-memory
        /// remote image, then the fallback when the entry has neither URL nor positive version,
        /// then a disk PNG, then the fallback.
        /// </summary>
        public static ImageSource ResolveAvatarOrBrand(string username)
        {
            // A null or blank name skips the lookup and yields an empty file name, so the result
            // is the fallback image.
            string cleanUsername = (username ?? string.Empty).Trim();

            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(cleanUsername) &&
                    RemoteAvatars.TryGetValue(cleanUsername, out RemoteAvatar remote) &&
                    remote != null)
                {
                    // A server profile without a custom image shows the
                    // fallback instead of a stale local file.
                    if (remote.Image != null)
                        return remote.Image;

                    // Needs both a blank URL and a version of 0 or less. An entry with a URL but
                    // version 0, or a version but no URL, falls through to the disk search. That
                    // also happens while a download for a known URL and version is pending.
                    if (string.IsNullOrWhiteSpace(remote.Url) && remote.Version <= 0)
                        return AvatarFallbackImage;
                }
            }

            try
            {
                string safeUsername = MakeSafeAvatarFileName(cleanUsername);
                if (!string.IsNullOrWhiteSpace(safeUsername))
                {
                    string roamingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string assetsDir = AppDomain.CurrentDomain.BaseDirectory;

                    // The per-user roaming cache is checked first, then files beside the
                    // executable under Assets\Avatars. The first file that decodes wins.
                    string[] candidatePaths =
                    {
                        Path.Combine(roamingDir, "Reapers Chat Zone", "Avatars", safeUsername + ".png"),
                        Path.Combine(assetsDir, "Assets", "Avatars", safeUsername + ".png")
                    };

                    for (int i = 0; i < candidatePaths.Length; i++)
                    {
                        string path = candidatePaths[i];

                        if (!File.Exists(path))
                            continue;

                        // A file that exists but fails to decode yields null here, and the loop
                        // moves on to the next path.
                        ImageSource image = LoadCachedFileImage(path, 256);
                        if (image != null)
                            return image;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the fallback is returned instead of throwing.
                AppLogger.Error("Avatar visual identity resolution failed.", ex);
            }

            return AvatarFallbackImage;
        }

        /// <summary>Loads the locally cached avatar file only, ignoring server metadata.</summary>
        internal static ImageSource ResolveLocalCustomAvatar(string username)
        {
            // Checks only the roaming cache path, not the Assets folder. Returns null for a blank
            // name, a missing file or a decode failure.
            string cleanUsername = (username ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanUsername)) return null;

            try
            {
                string localPath = GetLocalAvatarPath(cleanUsername);
                if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                    return LoadCachedFileImage(localPath, 256);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Local custom avatar resolution failed for " + cleanUsername + ".", ex);
            }

            return null;
        }

        /// <summary>
        /// Unlike ResolveAvatarOrBrand, this returns null instead of the fallback. With an
        /// in-memory entry: its image if loaded, else null if either the URL is blank or the
        /// version is 0 or less, even when a disk file exists. Only an entry with both a URL and a
        /// positive version, or no entry at all, falls through to the disk copy.
        /// </summary>
        internal static ImageSource ResolveCustomAvatar(string username)
        {
            string cleanUsername = (username ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cleanUsername))
                return null;

            lock (SyncRoot)
            {
                if (RemoteAvatars.TryGetValue(cleanUsername, out RemoteAvatar remote) &&
                    remote != null)
                {
                    if (remote.Image != null)
                        return remote.Image;

                    // A server profile without a URL/version has no custom
                    // image. Otherwise the local copy is used while the
                    // remote image is still loading.
                    if (string.IsNullOrWhiteSpace(remote.Url) || remote.Version <= 0)
                        return null;
                }
            }

            try
            {
                string localPath = GetLocalAvatarPath(cleanUsername);

                if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                    return LoadCachedFileImage(localPath, 256);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Custom avatar resolution failed for " + cleanUsername + ".", ex);
            }

            return null;
        }

        /// <summary>
        /// Records server metadata without downloading. With a URL and a positive version, the disk
        /// copy becomes a preview image. Otherwise the disk PNG and sidecar are deleted. Example:
        /// an entry validated at version 5 with the same URL, primed again with version 5, keeps
        /// its image and validated flag. Primed with version 6, it switches to the disk preview,
        /// unvalidated, until ApplyRemoteAvatarAsync completes.
        /// </summary>
        internal static void PrimeRemoteAvatarMetadata(string username, string avatarUrl, long version)
        {
            string cleanUsername = (username ?? string.Empty).Trim();
            string cleanUrl = (avatarUrl ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cleanUsername))
                return;

            // Disk reads and deletes happen before the lock is taken.
            ImageSource localPreview = null;
            if (!string.IsNullOrWhiteSpace(cleanUrl) && version > 0)
            {
                try
                {
                    string localPath = GetLocalAvatarPath(cleanUsername);
                    if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                        localPreview = LoadCachedFileImage(localPath, 256);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Profile avatar local preview resolution failed for " + cleanUsername + ".", ex);
                }
            }
            else
            {
                // Server version 0/no URL means no custom image. The local
                // fallback cache belongs to the previous remote identity and
                // will otherwise stay cached across remove/login cycles.
                DeleteLocalAvatarCache(cleanUsername);
            }

            lock (SyncRoot)
            {
                ImageSource nextImage = localPreview;
                bool nextValidated = false;

                // A server metadata snapshot can arrive after the current
                // process has already validated the same remote revision.
                // Preserve that exact active image and its server-validation
                // state; never regress to a local or fallback image.
                if (RemoteAvatars.TryGetValue(cleanUsername, out RemoteAvatar existing) &&
                    existing != null &&
                    existing.Image != null &&
                    existing.IsServerValidatedImage &&
                    existing.Version == version &&
                    string.Equals(existing.Url, cleanUrl, StringComparison.OrdinalIgnoreCase))
                {
                    nextImage = existing.Image;
                }

                // A separate check so the validated flag carries over even with no image. Example:
                // an entry written by ApplyRemoteAvatarAsync's no-avatar branch (empty URL,
                // version 0) primed again with an empty URL and 0 stays validated.
                if (RemoteAvatars.TryGetValue(cleanUsername, out existing) &&
                    existing != null &&
                    existing.IsServerValidatedImage &&
                    existing.Version == version &&
                    string.Equals(existing.Url, cleanUrl, StringComparison.OrdinalIgnoreCase))
                {
                    nextValidated = true;
                }

                // A negative server version is stored as 0. The apply epoch is not bumped, so an
                // in-flight ApplyRemoteAvatarAsync can still overwrite this entry when it
                // finishes.
                RemoteAvatars[cleanUsername] = new RemoteAvatar
                {
                    Url = cleanUrl,
                    Version = Math.Max(0, version),
                    Image = nextImage,
                    IsServerValidatedImage = nextValidated
                };
            }

            // Raised on every call, even when the stored values are unchanged.
            RaiseAvatarChanged(cleanUsername);
        }


        /// <summary>
        /// Evicts the decoded image, then deletes the PNG, then its .meta sidecar. Exceptions are
        /// logged, not thrown, and one thrown by the PNG delete skips the sidecar delete.
        /// </summary>
        internal static void DeleteLocalAvatarCache(string username)
        {
            try
            {
                string localPath = GetLocalAvatarPath(username);

                // A blank username maps to an empty path, and nothing is touched.
                if (string.IsNullOrWhiteSpace(localPath))
                    return;

                lock (SyncRoot)
                    AvatarCache.Remove(localPath);

                if (File.Exists(localPath))
                    File.Delete(localPath);

                string metadataPath = GetLocalAvatarMetadataPath(username);
                if (!string.IsNullOrWhiteSpace(metadataPath) && File.Exists(metadataPath))
                    File.Delete(metadataPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile avatar cache cleanup failed for " + (username ?? string.Empty) + ".", ex);
            }
        }

        /// <summary>
        /// True only when the PNG exists and the sidecar written by MarkLocalAvatarServerVersion
        /// does not. Any exception yields false.
        /// </summary>
        internal static bool HasLegacyLocalAvatarWithoutServerMetadata(string username)
        {
            try
            {
                string localPath = GetLocalAvatarPath(username);
                string metadataPath = GetLocalAvatarMetadataPath(username);
                return !string.IsNullOrWhiteSpace(localPath) &&
                       File.Exists(localPath) &&
                       !string.IsNullOrWhiteSpace(metadataPath) &&
                       !File.Exists(metadataPath);
            }
            catch
            {
                return false;
            }
        }

        internal static void MarkLocalAvatarServerVersion(string username, string avatarUrl, long version)
        {
            // A blank username, or a version of 0 or less, writes nothing.
            if (string.IsNullOrWhiteSpace(username) || version <= 0) return;

            try
            {
                string metadataPath = GetLocalAvatarMetadataPath(username);
                if (string.IsNullOrWhiteSpace(metadataPath)) return;

                string directory = Path.GetDirectoryName(metadataPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // The content goes to a uniquely named temp file first, so a partially written
                // file never sits under the sidecar's name.
                string tempPath = metadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
                // The format is "version|url" on one line. Pipes and line breaks are stripped from
                // the URL so the first '|' is the only separator. Example: version 7 with URL
                // "a|b\n" writes "7|ab".
                File.WriteAllText(
                    tempPath,
                    Math.Max(1L, version).ToString(CultureInfo.InvariantCulture) + "|" +
                    (avatarUrl ?? string.Empty).Replace("|", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty));

                // File.Move(string, string) throws when the destination exists, so the old sidecar
                // is deleted first.
                if (File.Exists(metadataPath))
                    File.Delete(metadataPath);

                File.Move(tempPath, metadataPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile avatar metadata cache persistence failed for " + username + ".", ex);
            }
        }

        /// <summary>
        /// Downloads and installs the avatar the server reports. A blank URL or non-positive
        /// version records a validated "no custom avatar" entry instead. Cancellation ends the
        /// method silently. Other failures are logged and leave the current entry unchanged.
        /// </summary>
        internal static async Task ApplyRemoteAvatarAsync(string username, string avatarUrl, long version, CancellationToken cancellationToken)
        {
            username = (username ?? string.Empty).Trim();
            avatarUrl = (avatarUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(username)) return;
            long sessionEpoch;
            long applyEpoch;
            lock (SyncRoot)
            {
                // The session epoch is snapshotted and the user's apply counter bumped before any
                // awaiting. The later checks compare both against these values.
                sessionEpoch = remoteAvatarSessionEpoch;
                long nextEpoch = 1L;
                RemoteAvatarApplyEpochs.TryGetValue(username, out long existingEpoch);
                // Example: the first apply for a user stores 1 and an overlapping second stores 2.
                // When the first finishes, 1 no longer matches, so it leaves the entry alone.
                applyEpoch = existingEpoch + nextEpoch;
                RemoteAvatarApplyEpochs[username] = applyEpoch;
            }

            if (string.IsNullOrWhiteSpace(avatarUrl) || version <= 0)
            {
                // The disk cache is deleted before the epoch check, so even a superseded call
                // removes the files.
                DeleteLocalAvatarCache(username);
                lock (SyncRoot)
                {
                    if (remoteAvatarSessionEpoch != sessionEpoch ||
                        !IsCurrentRemoteAvatarApplyEpoch_NoLock(username, applyEpoch))
                        return;
                    // Validated, with an empty URL and version 0. Resolve methods then show the
                    // fallback or null instead of any disk file.
                    RemoteAvatars[username] = new RemoteAvatar
                    {
                        Url = string.Empty,
                        Version = 0,
                        Image = null,
                        IsServerValidatedImage = true
                    };
                }
                RaiseAvatarChanged(username);
                return;
            }

            lock (SyncRoot)
            {
                // Skips the download when this URL and version are already validated with an
                // image. The counter was still bumped above, so an older in-flight apply for the
                // same user will discard its result.
                if (RemoteAvatars.TryGetValue(username, out RemoteAvatar existing) &&
                    existing != null &&
                    existing.Image != null &&
                    existing.IsServerValidatedImage &&
                    existing.Version == version &&
                    string.Equals(existing.Url, avatarUrl, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            try
            {
                Exception lastLoadError = null;
                BitmapSource image = null;
                const int maxAttempts = 3;
                // The loop also continues when the loader returns null without throwing. It waits
                // 450 ms after the first failure, 900 ms after the second, and not after the
                // third.
                for (int attempt = 0; attempt < maxAttempts && image == null; attempt++)
                {
                    try
                    {
                        image = await AsyncImageLoader.LoadProfileAvatarAsync(avatarUrl, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer catch ends the method quietly. A cancelled
                        // Task.Delay reaches the same catch.
                        throw;
                    }
                    catch (Exception attemptEx)
                    {
                        lastLoadError = attemptEx;
                        if (attempt < maxAttempts - 1)
                            await Task.Delay(TimeSpan.FromMilliseconds(450 * (attempt + 1)), cancellationToken).ConfigureAwait(false);
                    }
                }

                if (image == null)
                {
                    // Only logged when an exception occurred. A loader that returned null three
                    // times ends silently.
                    if (lastLoadError != null)
                        AppLogger.Error("Remote profile avatar retry sequence failed for " + username + ".", lastLoadError);
                    return;
                }

                // A frozen bitmap can be read from threads other than the one that created it,
                // including the UI thread.
                if (image.CanFreeze && !image.IsFrozen)
                    image.Freeze();

                lock (SyncRoot)
                {
                    // Stale if InvalidateRemoteAvatarLoads ran or a newer apply, promote or remove
                    // bumped this user's counter. Stale results also skip writing the PNG and
                    // sidecar.
                    if (remoteAvatarSessionEpoch != sessionEpoch ||
                        !IsCurrentRemoteAvatarApplyEpoch_NoLock(username, applyEpoch))
                        return;
                    RemoteAvatars[username] = new RemoteAvatar
                    {
                        Url = avatarUrl,
                        Version = version,
                        Image = image,
                        IsServerValidatedImage = true
                    };
                }

                // TryPersistAvatarBitmap logs its own errors, so the sidecar and event follow even
                // if the PNG write failed.
                TryPersistAvatarBitmap(username, image);
                MarkLocalAvatarServerVersion(username, avatarUrl, version);
                RaiseAvatarChanged(username);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLogger.Error("Remote profile avatar load failed for " + username + ".", ex);
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG into a unique temp file, flushes it to disk, then replaces the
        /// cached file.
        /// </summary>
        private static void TryPersistAvatarBitmap(string username, BitmapSource image)
        {
            if (image == null || string.IsNullOrWhiteSpace(username)) return;

            try
            {
                string localPath = GetLocalAvatarPath(username);
                if (string.IsNullOrWhiteSpace(localPath)) return;

                string directory = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                string tempPath = localPath + ".tmp-" + Guid.NewGuid().ToString("N");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(fs);
                    // Flush(true) forces the bytes to disk before the move makes the file visible
                    // under its final name.
                    fs.Flush(true);
                }

                // File.Move will not overwrite, so the existing PNG is removed first.
                if (File.Exists(localPath))
                    File.Delete(localPath);
                File.Move(tempPath, localPath);

                // Evicted so the next LoadCachedFileImage decodes the new file, even if its
                // last-write ticks happen to equal the old entry's.
                lock (SyncRoot)
                    AvatarCache.Remove(localPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile avatar cache persistence failed for " + username + ".", ex);
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. Returns false when the user has no counter, for example
        /// after InvalidateRemoteAvatarLoads cleared the map.
        /// </summary>
        private static bool IsCurrentRemoteAvatarApplyEpoch_NoLock(string username, long expectedEpoch)
        {
            return RemoteAvatarApplyEpochs.TryGetValue(username, out long currentEpoch) &&
                   currentEpoch == expectedEpoch;
        }

        /// <summary>
        /// Makes every in-flight apply discard its result. It neither clears RemoteAvatars nor
        /// raises AvatarChanged. Wrap-around is harmless because the epoch is only compared for
        /// equality.
        /// </summary>
        internal static void InvalidateRemoteAvatarLoads()
        {
            lock (SyncRoot)
            {
                unchecked { remoteAvatarSessionEpoch++; }
                RemoteAvatarApplyEpochs.Clear();
            }
        }

        /// <summary>
        /// Installs the decodable disk PNG as the validated current image for the given URL and
        /// version without downloading. The stored version is at least 1. Returns false when there
        /// is no usable file or an exception occurs.
        /// </summary>
        internal static bool PromoteLocalAvatarAsCurrent(string username, string avatarUrl, long version)
        {
            username = (username ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(username)) return false;
            try
            {
                string localPath = GetLocalAvatarPath(username);
                if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return false;
                ImageSource local = LoadCachedFileImage(localPath, 256);
                if (local == null) return false;
                lock (SyncRoot)
                {
                    // Bumping the counter makes any in-flight download for this user drop its
                    // result.
                    RemoteAvatarApplyEpochs.TryGetValue(username, out long epoch);
                    RemoteAvatarApplyEpochs[username] = epoch + 1L;
                    RemoteAvatars[username] = new RemoteAvatar
                    {
                        Url = (avatarUrl ?? string.Empty).Trim(),
                        Version = Math.Max(1L, version),
                        Image = local,
                        IsServerValidatedImage = true
                    };
                }
                MarkLocalAvatarServerVersion(username, avatarUrl, version);
                RaiseAvatarChanged(username);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Promoting the local profile avatar failed for " + username + ".", ex);
                return false;
            }
        }

        /// <summary>
        /// Only evicts the decoded roaming-path image so the next read decodes the file again. The
        /// file is not deleted, and the event is raised even for a blank or null name.
        /// </summary>
        internal static void InvalidateLocalAvatar(string username)
        {
            try
            {
                string safeUsername = MakeSafeAvatarFileName(username);
                if (!string.IsNullOrWhiteSpace(safeUsername))
                {
                    string roamingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string local = Path.Combine(roamingDir, "Reapers Chat Zone", "Avatars", safeUsername + ".png");
                    lock (SyncRoot) AvatarCache.Remove(local);
                }
            }
            catch { }

            RaiseAvatarChanged(username);
        }

        /// <summary>
        /// The counter is bumped even when no entry existed, cancelling any in-flight apply for the
        /// user. Afterwards the Resolve methods read the disk file again.
        /// </summary>
        internal static void RemoveRemoteAvatar(string username)
        {
            username = (username ?? string.Empty).Trim();
            bool removed = false;

            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(username))
                {
                    RemoteAvatarApplyEpochs.TryGetValue(username, out long epoch);
                    RemoteAvatarApplyEpochs[username] = epoch + 1L;
                    removed = RemoteAvatars.Remove(username);
                }
            }

            // The event fires only if an entry was actually removed.
            if (removed)
                RaiseAvatarChanged(username);
        }

        private static void RaiseAvatarChanged(string username)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null delegate. If one handler in a multicast list throws, later handlers do not
            // run.
            Action<string> handler = AvatarChanged;

            if (handler == null)
                return;

            try
            {
                handler(username ?? string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AvatarChanged notification failed.", ex);
            }
        }

        /// <summary>
        /// Memory-cached decode keyed by path and last-write ticks. Decoding runs outside the lock,
        /// so two concurrent callers can both decode the file and the later one's entry is kept.
        /// </summary>
        private static ImageSource LoadCachedFileImage(string path, int decodePixelWidth)
        {
            try
            {
                DateTime lastWriteUtc = File.GetLastWriteTimeUtc(path);
                long ticks = lastWriteUtc.Ticks;

                lock (SyncRoot)
                {
                    // A hit needs the same path and identical UTC ticks. Any rewrite that changes
                    // the timestamp forces a fresh decode.
                    if (AvatarCache.TryGetValue(path, out CachedAvatar cached) &&
                        cached != null &&
                        cached.Image != null &&
                        cached.LastWriteTicksUtc == ticks)
                    {
                        return cached.Image;
                    }
                }

                // FileShare.ReadWrite lets the open succeed while another handle has the file open
                // for writing.
                using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the using block closes the file.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // Only the width is set, so the decoded height scales proportionally. A
                    // 512-pixel-wide file decodes to 256 pixels wide.
                    bmp.DecodePixelWidth = decodePixelWidth;
                    bmp.StreamSource = fs;
                    bmp.EndInit();

                    if (bmp.CanFreeze)
                        bmp.Freeze();

                    lock (SyncRoot)
                    {
                        AvatarCache[path] = new CachedAvatar
                        {
                            LastWriteTicksUtc = ticks,
                            Image = bmp
                        };
                    }

                    return bmp;
                }
            }
            catch (Exception ex)
            {
                // A missing, locked or undecodable file returns null.
                AppLogger.Error("Local avatar image load failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// An in-memory entry decides on its own: true if its image is loaded or it has both a URL
        /// and a positive version. Without one, only the disk file's existence is checked, not
        /// whether it decodes.
        /// </summary>
        internal static bool HasCustomAvatar(string username)
        {
            string cleanUsername = (username ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cleanUsername))
                return false;

            lock (SyncRoot)
            {
                if (RemoteAvatars.TryGetValue(cleanUsername, out RemoteAvatar remote) &&
                    remote != null)
                {
                    return remote.Image != null ||
                           (!string.IsNullOrWhiteSpace(remote.Url) && remote.Version > 0);
                }
            }

            try
            {
                string localPath = GetLocalAvatarPath(cleanUsername);

                return !string.IsNullOrWhiteSpace(localPath) &&
                       File.Exists(localPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string for blank names. Example: "bob:1" maps to "bob_1.png" under
        /// Reapers Chat Zone\Avatars in roaming application data.
        /// </summary>
        internal static string GetLocalAvatarPath(string username)
        {
            string safeUsername = MakeSafeAvatarFileName(username);

            if (string.IsNullOrWhiteSpace(safeUsername))
                return string.Empty;

            string roamingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            return Path.Combine(
                roamingDir,
                "Reapers Chat Zone",
                "Avatars",
                safeUsername + ".png");
        }

        private static string GetLocalAvatarMetadataPath(string username)
        {
            string localPath = GetLocalAvatarPath(username);
            // The sidecar name appends to the full PNG name, for example "bob.png.meta".
            return string.IsNullOrWhiteSpace(localPath) ? string.Empty : localPath + ".meta";
        }

        /// <summary>
        /// Replaces every invalid file-name character with '_'. Names that differ only in those
        /// characters share one file, for example "a/b" and "a\b" both become "a_b".
        /// </summary>
        private static string MakeSafeAvatarFileName(string value)
        {
            string safe = (value ?? string.Empty).Trim();

            if (safe.Length == 0)
                return string.Empty;

            char[] invalid = Path.GetInvalidFileNameChars();

            for (int i = 0; i < invalid.Length; i++)
                safe = safe.Replace(invalid[i], '_');

            return safe;
        }

        /// <summary>
        /// LastWriteTicksUtc is the file's UTC last-write time when Image was decoded.
        /// </summary>
        private sealed class CachedAvatar
        {
            public long LastWriteTicksUtc;
            public ImageSource Image;
        }

        /// <summary>
        /// Url and Version are the server's last report. A null Image means not loaded yet or no
        /// custom avatar. IsServerValidatedImage is set by ApplyRemoteAvatarAsync and
        /// PromoteLocalAvatarAsCurrent and carried over by PrimeRemoteAvatarMetadata.
        /// </summary>
        private sealed class RemoteAvatar
        {
            public string Url;
            public long Version;
            public ImageSource Image;
            public bool IsServerValidatedImage;
        }
    }
}
