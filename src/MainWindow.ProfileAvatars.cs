/*
 * Resolves, requests and updates profile photos for the main window, and also holds the window's
 * maximize sizing hook and the chat and connection overlay helpers. Images for a user come from a
 * local custom photo for the signed-in user or from ReaperVisualIdentity, and a PROFILEGET request
 * is sent at most once per user within ProfileAvatarRequestLifetime in each connection generation.
 * Server replies go through HandleProfileServerPacket, which applies metadata, can start a legacy
 * photo migration, or completes a pending removal. profileAvatarRequestedUtc is shared by these
 * paths under profileAvatarRequestSync. The profileAvatarRemoveUsername and
 * profileAvatarRemoveCompletion pair links RemoveProfilePhotoAsync to the server's removal reply.
 */
using Emoji.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneBex.Services;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using WinForms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;

namespace ObneBex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Starts a metadata request that is skipped if one was sent recently. For the signed-in
        /// user it returns the local custom image first, so a new upload shows before the server's
        /// echo arrives. Anyone else, or the signed-in user with no local photo, goes to
        /// ResolveAvatarOrBrand. The display name is cleaned before being compared with username,
        /// ignoring case.
        /// </summary>
        private ImageSource ResolveProfileAvatarForUi(string targetUsername)
        {
            RequestProfileAvatarIfNeeded(targetUsername, false);
            if (!string.IsNullOrWhiteSpace(username) && string.Equals(CleanUserDisplayName(targetUsername), username, StringComparison.OrdinalIgnoreCase))
            {
                ImageSource pendingLocal = ReaperVisualIdentity.ResolveLocalCustomAvatar(username);
                if (pendingLocal != null)
                    return pendingLocal;
            }
            return ReaperVisualIdentity.ResolveAvatarOrBrand(targetUsername);
        }

        /// <summary>
        /// Same request and local-first rule as ResolveProfileAvatarForUi, with two differences. It
        /// returns null when Main Chat photos are switched off. It also uses ResolveCustomAvatar
        /// instead of the brand fallback. A null result is what callers use to hide the avatar and
        /// drop the indent on continuation lines.
        /// </summary>
        private ImageSource ResolveChatProfileAvatarForUi(string targetUsername)
        {
            // The request is sent before the preference check, so metadata is still fetched while
            // chat photos are hidden and member/profile surfaces stay current.
            RequestProfileAvatarIfNeeded(targetUsername, false);

            // Main Chat photos are an explicit display preference. Member and
            // profile surfaces continue to use ResolveProfileAvatarForUi().
            if (!showProfileImagesInChat)
                return null;

            if (!string.IsNullOrWhiteSpace(username) && string.Equals(CleanUserDisplayName(targetUsername), username, StringComparison.OrdinalIgnoreCase))
            {
                ImageSource pendingLocal = ReaperVisualIdentity.ResolveLocalCustomAvatar(username);
                if (pendingLocal != null)
                    return pendingLocal;
            }
            return ReaperVisualIdentity.ResolveCustomAvatar(targetUsername);
        }

        /// <summary>
        /// Re-applies the chat photo rules to every line already in Main Chat, for example after
        /// the show-photos preference changes. Null items and lines without a sender are skipped.
        /// </summary>
        private void RefreshPublicChatAvatarPresentation()
        {
            for (int i = 0; i < publicChatMessages.Count; i++)
            {
                ChatLineItem item = publicChatMessages[i];
                if (item == null || string.IsNullOrWhiteSpace(item.SenderName))
                    continue;

                ImageSource avatar = ResolveChatProfileAvatarForUi(item.SenderName);
                item.AvatarImageSource = avatar;
                // Only lines with a visible header carry the round avatar. Continuation lines
                // under the same header have no avatar of their own.
                item.AvatarVisibility = showProfileImagesInChat && avatar != null && item.HeaderVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                // Continuation lines get a 44-unit left margin only when an avatar is shown above
                // them, so their text lines up with the header's text. Otherwise the margin is 0.
                // Header lines keep their existing margin.
                if (item.HeaderVisibility == Visibility.Collapsed)
                    item.ItemMargin = new Thickness(showProfileImagesInChat && avatar != null ? 44 : 0, 1, 0, 0);
            }
        }

        // System messages use the RCZ brand mark.  Everyone else gets a
        // profile request the first time their name appears.
        private void RequestProfileAvatarIfNeeded(string targetUsername, bool force)
        {
            // Cleaned here so the dedup key matches the one HandleProfileServerPacket stores,
            // since both use CleanUserDisplayName. A null name becomes empty and is rejected
            // below.
            targetUsername = CleanUserDisplayName(targetUsername ?? string.Empty);

            // A send is possible only with a writer and one of three states: an active room
            // connection, a home-waiting state with an account login, or an authenticated
            // application session. The same test appears inverted in the send's failure handler.
            bool hasActiveTransport = writer != null &&
                (IsConnectionActive(CurrentConnectionRoomState) ||
                 (IsHomeWaitingState(CurrentConnectionRoomState) && HasActiveAccountLogin()) ||
                 HasAuthenticatedApplicationSession());

            // Nothing is recorded when returning here. A name seen before any transport exists is
            // therefore requested the first time it appears after one becomes available.
            if (string.IsNullOrWhiteSpace(targetUsername) ||
                string.Equals(targetUsername, "SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                !hasActiveTransport)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            int generation;
            lock (profileAvatarRequestSync)
            {
                int currentGeneration = CurrentConnectionGeneration;
                // A new connection generation throws away every earlier timestamp, so each user is
                // asked for again after a reconnect. Entries in the map always belong to
                // profileAvatarRequestGeneration.
                if (profileAvatarRequestGeneration != currentGeneration)
                {
                    profileAvatarRequestGeneration = currentGeneration;
                    profileAvatarRequestedUtc.Clear();
                }

                // A repeated sighting within ProfileAvatarRequestLifetime of the last request or
                // reply is dropped unless force is set. RemoveProfilePhotoAsync uses force to get
                // past a timestamp written moments earlier.
                if (!force &&
                    profileAvatarRequestedUtc.TryGetValue(targetUsername, out DateTime priorRequest) &&
                    now - priorRequest < ProfileAvatarRequestLifetime)
                {
                    return;
                }

                // Stamped before the send rather than after it, so two calls for the same name in
                // quick succession send only one packet. A failed send removes the stamp again.
                profileAvatarRequestedUtc[targetUsername] = now;
            }
            // Passed to the send so its failure handler can tell whether the connection changed
            // while the packet was in flight.
            generation = CurrentConnectionGeneration;

            // Fire-and-forget; SendProfileAvatarRequestAsync catches its own exceptions.
            _ = SendProfileAvatarRequestAsync(targetUsername, generation);
        }


        /// <summary>
        /// Sends PROFILEGET for one user. On failure it picks a log level and clears the dedup
        /// stamp, so a later sighting or a reconnect can try again.
        /// </summary>
        private async Task SendProfileAvatarRequestAsync(string targetUsername, int expectedGeneration)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the catch block reads
                // writer and connection state on the caller's thread.
                await SendCurrentServerPacketAsync("PROFILEGET|" + CleanNetworkText(targetUsername)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                bool generationChanged = expectedGeneration != CurrentConnectionGeneration;
                bool sessionEnded = writer == null ||
                    (!IsConnectionActive(CurrentConnectionRoomState) &&
                     !(IsHomeWaitingState(CurrentConnectionRoomState) && HasActiveAccountLogin()) &&
                     !HasAuthenticatedApplicationSession());
                bool expectedTransportLoss = ex is System.IO.IOException ||
                    ex is ObjectDisposedException ||
                    ex is SocketException ||
                    ex.InnerException is SocketException;

                // The log level depends on the cause. A generation change or ended session is
                // routine and logged as Info. An IO, disposal or socket failure while the session
                // still looks alive is a Warn. Anything else is logged as an Error with the
                // exception.
                if (generationChanged || sessionEnded)
                {
                    AppLogger.Info("Profile metadata request ended with the connection lifecycle for " + targetUsername + ": " + ex.GetType().Name + ": " + ex.Message);
                }
                else if (expectedTransportLoss)
                {
                    AppLogger.Warn("Profile metadata request deferred for " + targetUsername + ": " + ex.Message);
                }
                else
                {
                    AppLogger.Error("Profile metadata request failed for " + targetUsername + ".", ex);
                }

                // Allow a later name observation/reconnect to retry a request
                // that could not leave the local socket.
                lock (profileAvatarRequestSync)
                {
                    // The stamp is removed only if the map still belongs to the generation of this
                    // send. After a reconnect the map was cleared, and any entry for this name
                    // would be a newer request that must stay.
                    if (profileAvatarRequestGeneration == expectedGeneration)
                        profileAvatarRequestedUtc.Remove(targetUsername);
                }
            }
        }

        /// <summary>
        /// Dispatches profile replies by prefix, ignoring case. Lines matching none of the four
        /// prefixes are ignored.
        /// </summary>
        private void HandleProfileServerPacket(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            if (line.StartsWith("PROFILE|", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("PROFILEUPDATED|", StringComparison.OrdinalIgnoreCase))
            {
                // At most four parts: type, user, avatar URL and version. For "PROFILE|user1||0"
                // this gives an empty URL and version 0, which means the account has no custom
                // photo. Fewer than four parts drops the line.
                string[] p = line.Split(new[] { '|' }, 4);
                if (p.Length < 4) return;
                string targetUsername = CleanUserDisplayName(p[1]);
                string avatarUrl = (p[2] ?? string.Empty).Trim();
                long version;
                // A missing or non-numeric version counts as 0, the same as having no version at
                // all.
                if (!long.TryParse(p[3], out version)) version = 0L;

                // Migration case. The server reports no photo for the signed-in, authorized user,
                // but an older local photo exists with no server metadata. The photo is uploaded
                // instead of applying the empty reply. The generation is marked before starting,
                // so further empty replies in this connection do not start parallel uploads.
                if (string.IsNullOrWhiteSpace(avatarUrl) && version <= 0L &&
                    !string.IsNullOrWhiteSpace(username) &&
                    string.Equals(targetUsername, username, StringComparison.OrdinalIgnoreCase) &&
                    HasProfileAuthorization() &&
                    ReaperVisualIdentity.HasLegacyLocalAvatarWithoutServerMetadata(targetUsername) &&
                    legacyProfileMigrationAttemptedGeneration != CurrentConnectionGeneration)
                {
                    legacyProfileMigrationAttemptedGeneration = CurrentConnectionGeneration;
                    _ = MigrateLegacyLocalProfileAvatarAsync(targetUsername);
                    return;
                }

                // Replies are stamped too, including unsolicited PROFILEUPDATED pushes, so a name
                // that just received metadata is not requested again within the lifetime.
                lock (profileAvatarRequestSync)
                {
                    if (!string.IsNullOrWhiteSpace(targetUsername))
                        profileAvatarRequestedUtc[targetUsername] = DateTime.UtcNow;
                }

                // Only the cached image is invalidated here, not the file. The next resolve
                // re-reads the local photo from disk.
                if (string.IsNullOrWhiteSpace(avatarUrl) && version <= 0L &&
                    !string.IsNullOrWhiteSpace(username) &&
                    string.Equals(targetUsername, username, StringComparison.OrdinalIgnoreCase) &&
                    ReaperVisualIdentity.ResolveLocalCustomAvatar(targetUsername) != null)
                {
                    // Keep the local authoritative image instead of wiping it
                    // when a response still says "no custom photo".
                    ReaperVisualIdentity.InvalidateLocalAvatar(targetUsername);
                    return;
                }

                // Every other reply, including an empty one for another user, is applied
                // asynchronously as remote metadata.
                _ = ApplyProfileAvatarPacketAsync(targetUsername, avatarUrl, version);
                return;
            }

            if (line.StartsWith("PROFILEAVATAR_REMOVED|", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix is taken as the user name, with no further
                // splitting.
                string removedUser = CleanUserDisplayName(line.Substring("PROFILEAVATAR_REMOVED|".Length));
                ReaperVisualIdentity.DeleteLocalAvatarCache(removedUser);
                // Empty URL and version 0 are applied after the local cache is deleted, so this
                // user falls back to the default image everywhere.
                _ = ReaperVisualIdentity.ApplyRemoteAvatarAsync(removedUser, string.Empty, 0L, profileAvatarLifetimeCancellation.Token);
                lock (profileAvatarRequestSync)
                {
                    if (!string.IsNullOrWhiteSpace(removedUser))
                        profileAvatarRequestedUtc[removedUser] = DateTime.UtcNow;
                }
                // Only a removal for the user that RemoveProfilePhotoAsync is waiting on completes
                // its task. Removal broadcasts for other users leave it pending.
                if (string.Equals(removedUser, profileAvatarRemoveUsername, StringComparison.OrdinalIgnoreCase))
                {
                    TaskCompletionSource<bool> completion = profileAvatarRemoveCompletion;
                    if (completion != null)
                        completion.TrySetResult(true);
                }
                return;
            }

            // A PROFILEERR is not tied to a user, so any pending removal is failed with false.
            // RemoveProfilePhotoAsync then reports that the reset was not confirmed. The error
            // text is also shown in the account window if it is open.
            if (line.StartsWith("PROFILEERR|", StringComparison.OrdinalIgnoreCase))
            {
                string errorText = line.Substring("PROFILEERR|".Length).Trim();
                AppLogger.Warn("Profile service: " + errorText);
                TaskCompletionSource<bool> completion = profileAvatarRemoveCompletion;
                if (completion != null)
                    completion.TrySetResult(false);
                if (activeProfileAccountOptionsWindow != null && activeProfileAccountOptionsWindow.IsVisible)
                    activeProfileAccountOptionsWindow.ProfileStatusText.Text = errorText;
            }
        }

        /// <summary>
        /// Called when a connection ends. Setting both generation markers to -1 makes the next
        /// request start a fresh map and allows the legacy migration to be tried again, as long as
        /// the current generation is not -1.
        /// </summary>
        private void ResetProfileConnectionState()
        {
            lock (profileAvatarRequestSync)
            {
                profileAvatarRequestGeneration = -1;
                legacyProfileMigrationAttemptedGeneration = -1;
                profileAvatarRequestedUtc.Clear();
            }
            // Completing with false lets a waiting removal fail right away instead of sitting out
            // its full timeout.
            TaskCompletionSource<bool> completion = profileAvatarRemoveCompletion;
            if (completion != null)
                completion.TrySetResult(false);

            // A future authenticated session must not start behind the
            // previous session's pending remote avatar loads.
            ReaperVisualIdentity.InvalidateRemoteAvatarLoads();
        }

        /// <summary>
        /// Uploads a photo left on disk from before server-side profiles. On success it promotes
        /// the file as current with the committed URL and version and stamps the user.
        /// </summary>
        private async Task MigrateLegacyLocalProfileAvatarAsync(string targetUsername)
        {
            try
            {
                string avatarPath = ReaperVisualIdentity.GetLocalAvatarPath(targetUsername);
                if (string.IsNullOrWhiteSpace(avatarPath) || !File.Exists(avatarPath))
                    return;

                byte[] pngBytes = File.ReadAllBytes(avatarPath);
                // An empty or oversized legacy file is deleted instead of uploaded, so the
                // migration is not retried for it.
                if (pngBytes == null || pngBytes.Length <= 0 || pngBytes.Length > ProfileAvatarMaximumSourceBytes)
                {
                    ReaperVisualIdentity.DeleteLocalAvatarCache(targetUsername);
                    return;
                }

                string response = await UploadProfileAvatarAsync(pngBytes, targetUsername, GetProfileAuthorizationToken());
                string[] parts = (response ?? string.Empty).Split('|');
                // A successful upload reply has at least seven '|' fields. Field 0 is OK, field 1
                // is avatar, field 3 is the committed URL and field 6 the version. The other
                // fields are not read here.
                if (parts.Length < 7 ||
                    !string.Equals(parts[0], "OK", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(parts[1], "avatar", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The legacy profile photo could not be synchronized with the account profile service.");
                }

                string committedUrl = parts[3];
                long committedVersion;
                // If the version field is not numeric, the current UTC ticks are used so the
                // promoted photo still gets a version greater than 0.
                if (!long.TryParse(parts[6], out committedVersion))
                    committedVersion = DateTime.UtcNow.Ticks;

                ReaperVisualIdentity.PromoteLocalAvatarAsCurrent(targetUsername, committedUrl, committedVersion);
                lock (profileAvatarRequestSync)
                    profileAvatarRequestedUtc[targetUsername] = DateTime.UtcNow;
                AppLogger.Info("Migrated legacy local profile photo into the authenticated RCZ profile service for " + targetUsername + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Legacy local profile photo migration failed for " + targetUsername + ".", ex);
                // Keep the local photo so a later connection can retry the migration.
                ReaperVisualIdentity.InvalidateLocalAvatar(targetUsername);
            }
        }

        /// <summary>
        /// Inputs are cleaned again here. Metadata is primed synchronously before the image load is
        /// awaited, and the load is cancelled through profileAvatarLifetimeCancellation.
        /// Cancellation is expected and swallowed.
        /// </summary>
        private async Task ApplyProfileAvatarPacketAsync(string targetUsername, string avatarUrl, long version)
        {
            try
            {
                targetUsername = CleanUserDisplayName(targetUsername ?? string.Empty);
                avatarUrl = (avatarUrl ?? string.Empty).Trim();
                ReaperVisualIdentity.PrimeRemoteAvatarMetadata(targetUsername, avatarUrl, version);
                await ReaperVisualIdentity.ApplyRemoteAvatarAsync(targetUsername, avatarUrl, version, profileAvatarLifetimeCancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs when an avatar changes and updates every visible surface for that user on the UI
        /// thread. The chat avatar is resolved once and assigned to each Main Chat line from that
        /// sender, using the same visibility and margin rules as
        /// RefreshPublicChatAvatarPresentation.
        /// </summary>
        private void ReaperVisualIdentity_AvatarChanged(string changedUsername)
        {
            Action update = delegate ()
            {
                try
                {
                    ImageSource chatAvatar = ResolveChatProfileAvatarForUi(changedUsername);
                    if (!string.IsNullOrWhiteSpace(username) && string.Equals(username, changedUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        // The signed-in user's own change also reloads the header avatar.
                        TryLoadHeaderAvatar(changedUsername);
                    }

                    for (int i = 0; i < publicChatMessages.Count; i++)
                    {
                        ChatLineItem item = publicChatMessages[i];
                        if (item != null && string.Equals(item.SenderName, changedUsername, StringComparison.OrdinalIgnoreCase))
                        {
                            item.AvatarImageSource = chatAvatar;
                            item.AvatarVisibility = showProfileImagesInChat && chatAvatar != null && item.HeaderVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                            if (item.HeaderVisibility == Visibility.Collapsed)
                                item.ItemMargin = new Thickness(showProfileImagesInChat && chatAvatar != null ? 44 : 0, 1, 0, 0);
                        }
                    }

                    RefreshUserListDisplay();
                    RefreshFriendsWindowLists();
                    foreach (KeyValuePair<string, PrivateChatRuntimeWindow> pair in privateChatWindows)
                    {
                        // A private chat window refreshes when its peer changed. Every private
                        // chat window refreshes when the signed-in user's own photo changed.
                        if (pair.Value != null && (string.Equals(pair.Key, changedUsername, StringComparison.OrdinalIgnoreCase) || string.Equals(username, changedUsername, StringComparison.OrdinalIgnoreCase)))
                        {
                            pair.Value.RefreshProfileAvatar();
                        }
                    }

                    // The friends designer window and the account panel show only the signed-in
                    // user's photo, so they refresh only for that user and only while visible.
                    if (friendsWindow is Windows.DesignerEditable.FriendsListDesignerWindow friendsDesigner && friendsDesigner.IsVisible && string.Equals(username, changedUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        friendsDesigner.SetCurrentUsername(username);
                        friendsDesigner.SetCurrentAvatarImage(ResolveProfileAvatarForUi(username));
                    }

                    if (activeProfileAccountOptionsWindow != null && activeProfileAccountOptionsWindow.IsVisible && string.Equals(username, changedUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        RefreshAccountProfilePanel(activeProfileAccountOptionsWindow);
                    }
                }
                catch (Exception ex)
                {
                    // One failure stops the rest of this refresh pass but is logged rather than
                    // thrown into the dispatcher.
                    AppLogger.Error("Profile avatar UI refresh failed.", ex);
                }
            };

            // Runs inline when already on the UI thread. Otherwise it is queued with BeginInvoke,
            // so the thread raising the event does not wait for the UI.
            if (Dispatcher.CheckAccess())
                update();
            else
                Dispatcher.BeginInvoke(update);
        }

        /// <summary>
        /// Syncs the account panel with the current authorization and photo state. A custom photo
        /// only counts when authorized. Remove needs both authorization and a custom photo, and
        /// Change needs authorization alone.
        /// </summary>
        private void RefreshAccountProfilePanel(Windows.DesignerEditable.AccountOptionsDesignerWindow window)
        {
            if (window == null)
                return;

            bool authorized = HasProfileAuthorization();
            bool hasCustomAvatar = authorized && ReaperVisualIdentity.HasCustomAvatar(username);

            window.ProfileAvatarImage.Source = ResolveProfileAvatarForUi(username);
            window.ProfileModeText.Text = hasCustomAvatar ? "CUSTOM PROFILE" : "DEFAULT REAPER";
            window.ProfileModeText.Foreground = new SolidColorBrush(hasCustomAvatar
                ? RczSkinManager.AdaptColor(Color.FromRgb(0x77, 0xFF, 0xC8))
                : RczSkinManager.AdaptColor(Color.FromRgb(0x8E, 0xDD, 0xE8)));
            window.ChangeProfilePhotoButton.IsEnabled = authorized;
            window.RemoveProfilePhotoButton.IsEnabled = authorized && hasCustomAvatar;
            // The status text is replaced only when it is empty or still shows a sign-in prompt.
            // Progress and error messages from Change and Remove therefore survive this refresh.
            if (!authorized)
                window.ProfileStatusText.Text = "Sign in to change your profile photo.";
            else if (string.IsNullOrWhiteSpace(window.ProfileStatusText.Text) ||
                     window.ProfileStatusText.Text.StartsWith("Sign in", StringComparison.OrdinalIgnoreCase))
                window.ProfileStatusText.Text = showProfileImagesInChat
                    ? "Custom profile photos are enabled for Main Chat and member/profile surfaces."
                    : "Main Chat profile photos are hidden on this client; member/profile surfaces remain unchanged.";
        }

        /// <summary>
        /// The flow runs in order: check authorization, pick a file, check its size, normalize it
        /// to PNG and upload it. On an OK reply it saves the file locally, promotes it with the
        /// committed URL and version, and starts the remote apply. The finally block restores the
        /// buttons through RefreshAccountProfilePanel.
        /// </summary>
        private async Task ChangeProfilePhotoAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow window)
        {
            if (window == null)
                return;

            // The token is read before the authorization check and then reused for the upload.
            string sessionToken = GetProfileAuthorizationToken();
            if (!HasProfileAuthorization())
            {
                window.ProfileStatusText.Text = "Sign in again before changing your profile photo.";
                return;
            }

            Microsoft.Win32.OpenFileDialog picker = new Microsoft.Win32.OpenFileDialog();
            picker.Title = "Choose Profile Photo";
            picker.Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff";
            picker.CheckFileExists = true;
            picker.Multiselect = false;
            if (picker.ShowDialog(window) != true)
                return;

            FileInfo sourceInfo = new FileInfo(picker.FileName);
            // The file must exist, be non-empty and be no larger than
            // ProfileAvatarMaximumSourceBytes before any decoding starts.
            if (!sourceInfo.Exists || sourceInfo.Length <= 0L || sourceInfo.Length > ProfileAvatarMaximumSourceBytes)
            {
                window.ProfileStatusText.Text = "Choose a valid image no larger than 12 MB.";
                return;
            }

            // Both buttons stay disabled until the finally block, so a second change or a removal
            // cannot overlap this upload.
            window.ChangeProfilePhotoButton.IsEnabled = false;
            window.RemoveProfilePhotoButton.IsEnabled = false;
            window.ProfileStatusText.Text = "Preparing a secure " + ProfileAvatarOutputPixels + " × " + ProfileAvatarOutputPixels + " profile photo…";

            try
            {
                // Decoding, resizing and encoding run synchronously on the UI thread before the
                // first await.
                byte[] pngBytes = CreateNormalizedProfileAvatarPng(picker.FileName);
                if (pngBytes == null || pngBytes.Length <= 0)
                    throw new InvalidOperationException("The selected image could not be prepared.");

                window.ProfileStatusText.Text = "Uploading profile photo securely…";
                string response = await UploadProfileAvatarAsync(pngBytes, username, sessionToken);
                string[] parts = (response ?? string.Empty).Split('|');
                if (parts.Length < 7 || !string.Equals(parts[0], "OK", StringComparison.OrdinalIgnoreCase) || !string.Equals(parts[1], "avatar", StringComparison.OrdinalIgnoreCase))
                {
                    // A reply starting with ERR| loses that prefix and becomes the message shown
                    // in the status text. Any other unexpected reply gets a generic message.
                    string serverError = response != null && response.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase)
                        ? response.Substring(4)
                        : "The profile service did not accept the photo.";
                    throw new InvalidOperationException(serverError);
                }

                string committedUrl = parts[3];
                long committedVersion;
                if (!long.TryParse(parts[6], out committedVersion))
                    committedVersion = DateTime.UtcNow.Ticks;
                // Order matters. The file is written first, then the cached copy is invalidated so
                // the new file is read, and only then is it promoted with the committed metadata.
                // Stamping the user stops an immediate PROFILEGET for the photo that was just
                // uploaded.
                SaveLocalProfileAvatar(username, pngBytes);
                ReaperVisualIdentity.InvalidateLocalAvatar(username);
                ReaperVisualIdentity.PromoteLocalAvatarAsCurrent(username, committedUrl, committedVersion);
                _ = ReaperVisualIdentity.ApplyRemoteAvatarAsync(username, committedUrl, committedVersion, profileAvatarLifetimeCancellation.Token);
                lock (profileAvatarRequestSync)
                    profileAvatarRequestedUtc[username] = DateTime.UtcNow;

                window.ProfileStatusText.Text = "Profile photo updated. Changes are live across chat and member surfaces.";
                RefreshAccountProfilePanel(window);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile photo update failed.", ex);
                window.ProfileStatusText.Text = "Profile photo update failed: " + ex.Message;
            }
            finally
            {
                RefreshAccountProfilePanel(window);
            }
        }

        /// <summary>
        /// Sends PROFILEAVATAR_REMOVE and waits for HandleProfileServerPacket to confirm it. The
        /// local file is then deleted and a fresh metadata request is forced. The finally block
        /// clears the pending pair and restores the buttons.
        /// </summary>
        private async Task RemoveProfilePhotoAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow window)
        {
            if (window == null)
                return;

            string sessionToken = GetProfileAuthorizationToken();
            if (!HasProfileAuthorization())
            {
                window.ProfileStatusText.Text = "Sign in again before removing your profile photo.";
                return;
            }

            window.ChangeProfilePhotoButton.IsEnabled = false;
            window.RemoveProfilePhotoButton.IsEnabled = false;
            window.ProfileStatusText.Text = "Restoring the default Reaper profile image…";

            // The pending pair is set before the packet goes out, so a fast reply can already find
            // it.
            profileAvatarRemoveUsername = username;
            profileAvatarRemoveCompletion = new TaskCompletionSource<bool>();

            try
            {
                await SendCurrentServerPacketAsync("PROFILEAVATAR_REMOVE|" + CleanNetworkText(username) + "|" + sessionToken).ConfigureAwait(true);
                // Waits up to 8 seconds. If the delay wins, completed is the delay task and the
                // removal counts as unconfirmed.
                Task completed = await Task.WhenAny(profileAvatarRemoveCompletion.Task, Task.Delay(TimeSpan.FromSeconds(8)));
                // Result is read only after the completion task has finished, so it does not
                // block. A false from PROFILEERR or a connection reset also counts as unconfirmed.
                bool removed = completed == profileAvatarRemoveCompletion.Task && profileAvatarRemoveCompletion.Task.Result;
                if (!removed)
                    throw new InvalidOperationException("The server did not confirm the profile reset.");

                string localPath = ReaperVisualIdentity.GetLocalAvatarPath(username);
                try
                {
                    // A failure to delete the local file is only logged; the server-side reset is
                    // still reported as done.
                    if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                        File.Delete(localPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Local profile photo cleanup failed.", ex);
                }

                ReaperVisualIdentity.InvalidateLocalAvatar(username);
                window.ProfileStatusText.Text = "Default Reaper profile image restored.";
                // force bypasses the stamp that the PROFILEAVATAR_REMOVED handler has just
                // written.
                RequestProfileAvatarIfNeeded(username, true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile photo removal failed.", ex);
                window.ProfileStatusText.Text = "Profile photo removal failed: " + ex.Message;
            }
            finally
            {
                // Cleared so a later removal broadcast or PROFILEERR finds no pending removal.
                profileAvatarRemoveCompletion = null;
                profileAvatarRemoveUsername = string.Empty;
                RefreshAccountProfilePanel(window);
            }
        }

        // Single place where profile presentation is normalized before upload.
        // Every upload is a 512x512 PNG; oversized photos never need to be
        // transmitted at full camera resolution.
        private static byte[] CreateNormalizedProfileAvatarPng(string sourcePath)
        {
            // Decoding at twice the output width limits memory for large photos, while leaving
            // detail for the crop below. Height scales with the width. OnLoad reads the whole file
            // during EndInit, and Freeze makes the bitmap immutable.
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            source.DecodePixelWidth = ProfileAvatarOutputPixels * 2;
            source.UriSource = new Uri(sourcePath, UriKind.Absolute);
            source.EndInit();
            source.Freeze();

            // Max with 1 keeps the scale division finite for a zero-sized decode.
            double sourceWidth = Math.Max(1, source.PixelWidth);
            double sourceHeight = Math.Max(1, source.PixelHeight);
            // The larger ratio covers the square, so the shorter side fills it and the longer side
            // is cropped evenly on both ends. With a 512-pixel output, a 4000×3000 photo decodes
            // to 1024×768. The scale is max(0.5, 0.667) = 0.667, giving a 682.7×512 draw with
            // offsetX -85.3 and offsetY 0.
            double scale = Math.Max(ProfileAvatarOutputPixels / sourceWidth, ProfileAvatarOutputPixels / sourceHeight);
            double drawWidth = sourceWidth * scale;
            double drawHeight = sourceHeight * scale;
            double offsetX = (ProfileAvatarOutputPixels - drawWidth) / 2.0;
            double offsetY = (ProfileAvatarOutputPixels - drawHeight) / 2.0;

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext drawing = visual.RenderOpen())
            {
                // A transparent surface lets circular avatar rendering remain
                // independent of the source image's aspect ratio or background.
                drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ProfileAvatarOutputPixels, ProfileAvatarOutputPixels));
                // A negative offset puts the overflow outside the square. The render target has
                // the output size, so only the centered part is kept.
                drawing.DrawImage(source, new Rect(offsetX, offsetY, drawWidth, drawHeight));
            }

            // At 96 DPI one drawing unit equals one pixel. Pbgra32 keeps the alpha channel of the
            // transparent background.
            RenderTargetBitmap rendered = new RenderTargetBitmap(ProfileAvatarOutputPixels, ProfileAvatarOutputPixels, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            rendered.Freeze();

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                // ToArray copies the encoded bytes out before the stream is disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The bytes are written to a ".tmp" file next to the target and then moved over it, so a
        /// failed write leaves the earlier photo in place rather than a partial file. IO exceptions
        /// go to the caller.
        /// </summary>
        private static void SaveLocalProfileAvatar(string targetUsername, byte[] pngBytes)
        {
            string avatarPath = ReaperVisualIdentity.GetLocalAvatarPath(targetUsername);
            // Without a local path nothing is saved and no error is raised.
            if (string.IsNullOrWhiteSpace(avatarPath))
                return;

            string directory = Path.GetDirectoryName(avatarPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            string temporaryPath = avatarPath + ".tmp";
            File.WriteAllBytes(temporaryPath, pngBytes);
            if (File.Exists(avatarPath))
                File.Delete(avatarPath);
            File.Move(temporaryPath, avatarPath);
        }

        /// <summary>
        /// Tries each upload URL candidate in order and returns the body of the first success
        /// status as is. The body may still be an error reply, which callers check themselves. Each
        /// failure is kept as lastError, and only the last one is thrown once all candidates are
        /// exhausted.
        /// </summary>
        private static async Task<string> UploadProfileAvatarAsync(byte[] pngBytes, string targetUsername, string sessionToken)
        {
            Exception lastError = null;
            string[] endpoints = NetworkEndpointSettings.Current.GetFileUploadUrlCandidates().ToArray();

            foreach (string endpoint in endpoints)
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                    {
                        request.Headers.TryAddWithoutValidation("X-File-Name", "profile.png");
                        request.Headers.TryAddWithoutValidation("X-File-Type", "avatar");
                        // User name and session token travel as headers, and the PNG travels as
                        // the image/png body.
                        request.Headers.TryAddWithoutValidation("X-RCZ-Username", targetUsername);
                        request.Headers.TryAddWithoutValidation("X-RCZ-Session-Token", sessionToken);
                        ByteArrayContent content = new ByteArrayContent(pngBytes);
                        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        request.Content = content;
                        using (HttpResponseMessage response = await ProfileAvatarHttpClient.SendAsync(request))
                        {
                            string body = await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode)
                                return body ?? string.Empty;
                            // An empty failure body becomes, for example, "Profile upload returned
                            // HTTP 413.". A body of "ERR|quota" becomes "quota", and any other
                            // body is used as is.
                            lastError = new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? "Profile upload returned HTTP " + ((int)response.StatusCode) + "." : body.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase) ? body.Substring(4) : body);
                        }
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    AppLogger.Error("Profile avatar upload endpoint failed.", ex);
                }
            }

            // With no candidates at all, lastError is null and the generic message is thrown
            // instead.
            throw lastError ?? new InvalidOperationException("No profile upload endpoint was available.");
        }

        /// <summary>
        /// Fills the MINMAXINFO at lParam for the monitor nearest the window. In custom-maximized
        /// mode the window covers the whole monitor minus fullscreenFrameInset on each side.
        /// Otherwise it covers the work area, which excludes the taskbar. Maximized position is
        /// relative to the monitor's top-left corner.
        /// </summary>
        private void UpdateMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            try
            {
                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor == IntPtr.Zero)
                    return;

                MONITORINFO monitorInfo = new MONITORINFO();
                // GetMonitorInfo needs cbSize set to the structure size before the call.
                monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (!GetMonitorInfo(monitor, ref monitorInfo))
                    return;

                // The structure is copied out, changed, and written back at the end; changes to
                // the copy alone would have no effect.
                MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                RECT workRect = monitorInfo.rcWork;
                RECT monitorRect = monitorInfo.rcMonitor;
                int insetPixels = (int)fullscreenFrameInset;

                if (customMaximized)
                {
                    mmi.ptMaxPosition.X = insetPixels;
                    mmi.ptMaxPosition.Y = insetPixels;
                    // For example, on a 1920×1080 monitor with an inset of 8, the window goes to
                    // 8,8 with size 1904×1064, but never smaller than MinWidth by MinHeight.
                    mmi.ptMaxSize.X = Math.Max((int)MinWidth, Math.Abs(monitorRect.Right - monitorRect.Left) - insetPixels * 2);
                    mmi.ptMaxSize.Y = Math.Max((int)MinHeight, Math.Abs(monitorRect.Bottom - monitorRect.Top) - insetPixels * 2);
                }
                else
                {
                    // With a 40-pixel taskbar at the bottom of a 1920×1080 monitor, this gives
                    // position 0,0 and size 1920×1040.
                    mmi.ptMaxPosition.X = Math.Abs(workRect.Left - monitorRect.Left);
                    mmi.ptMaxPosition.Y = Math.Abs(workRect.Top - monitorRect.Top);
                    mmi.ptMaxSize.X = Math.Abs(workRect.Right - workRect.Left);
                    mmi.ptMaxSize.Y = Math.Abs(workRect.Bottom - workRect.Top);
                }

                // Drag-resizing cannot go below 980×640, or below MinWidth and MinHeight if those
                // are larger.
                mmi.ptMinTrackSize.X = Math.Max(980, (int)MinWidth);
                mmi.ptMinTrackSize.Y = Math.Max(640, (int)MinHeight);

                Marshal.StructureToPtr(mmi, lParam, true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdateMinMaxInfo failed.", ex);
            }
        }

        /// <summary>
        /// Created on first use with the dispatcher and the chat empty-state and connection overlay
        /// elements; later calls reuse the same instance.
        /// </summary>
        private Services.UI.ConnectionExperiencePresentationController EnsureConnectionExperiencePresentationController()
        {
            if (connectionExperiencePresentationController == null)
                connectionExperiencePresentationController = new Services.UI.ConnectionExperiencePresentationController(Dispatcher, ChatEmptyStateTitle, ChatEmptyStateDetail, ChatEmptyStateTip, ConnectionStateTitle, ConnectionStateDetail, ConnectionStateGlyph, ConnectionStateProgressText);
            return connectionExperiencePresentationController;
        }

        private void UpdateChatEmptyState()
        {
            try
            {
                // Any message in Main Chat counts as visible content and hides the empty-state
                // text.
                bool hasVisibleChatContent = publicChatMessages != null && publicChatMessages.Count > 0;
                EnsureConnectionExperiencePresentationController().PresentEmptyChat(hasVisibleChatContent, IsConnectionActive(CurrentConnectionRoomState), EnsureChatPresentationController().FirstRoomWelcomeRequested);
                RefreshChatPresentationState();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Chat empty-state refresh failed.", ex);
            }
        }

        /// <summary>
        /// Both flags default to false, so a call with only a title and detail updates the text
        /// without showing the overlay or error styling.
        /// </summary>
        private void SetConnectionExperienceState(string title, string detail, bool visible = false, bool isError = false)
        {
            try
            {
                EnsureConnectionExperiencePresentationController().PresentConnection(title, detail, visible, isError);
                RefreshChatPresentationState();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Connection-state overlay update failed.", ex);
            }
        }

        /// <summary>
        /// LayoutUpdated is raised after each layout pass, so this enforcement runs often and
        /// re-applies on every pass.
        /// </summary>
        private void MainWindow_LayoutUpdatedForInvisibleChatText(object sender, EventArgs e)
        {
            EnforceInvisibleMainChatTextBoxes();
        }
    }
}
