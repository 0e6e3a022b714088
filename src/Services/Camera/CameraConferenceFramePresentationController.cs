/*
 * Turns participant state and incoming video frames into on-screen tiles: one local tile, plus one
 * remote tile per cleaned user name, matched case-insensitively. The tile methods move themselves
 * onto the UI dispatcher with a blocking Invoke. PresentLocalFrame and PresentRemoteFrame instead
 * only park the newest frame per source under frameSync and schedule a single background
 * DrainLatestFrames, so a burst of frames collapses to the latest one per source.
 * RefreshParticipantTiles reconciles tiles against the participant list. It shares the
 * connecting-since and has-frames collections with RenderRemoteFrame, and together they decide
 * each remote status text. Once Dispose sets the flag, the tile and frame methods return without
 * doing any work.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceFramePresentationController
    {
        /// <summary>
        /// A remote user whose camera is on but who has sent no frame is shown as "Connecting
        /// video..." until this long after first being seen, and as "Video unavailable" after that.
        /// For example, first seen at t, a refresh at t+5s shows connecting and a refresh at t+12s
        /// shows unavailable; the text only changes when RefreshParticipantTiles runs again.
        /// </summary>
        private static readonly TimeSpan RemoteVideoConnectTimeout = TimeSpan.FromSeconds(12);

        private readonly CameraConferenceParticipantStore participantStore;
        private readonly Dispatcher dispatcher;
        private readonly Func<string, string> cleanUserName;
        private readonly Func<string> currentUserName;
        private readonly Func<bool> isJoined;
        private readonly Func<bool> isPreviewOn;
        private readonly Func<bool> isCameraOn;
        private readonly Func<IEnumerable<CameraConferenceParticipant>> getParticipants;
        private readonly Func<WrapPanel> getRemotePanel;
        /// <summary>
        /// The only delegate allowed to be null; DrainLatestFrames calls it with a null-conditional
        /// invoke.
        /// </summary>
        private readonly Action refreshDiagnostics;

        /// <summary>
        /// UTC time at which RefreshParticipantTiles first saw each camera-on remote user without
        /// frames; it is removed once a frame arrives, the camera goes off or the tile is removed.
        /// </summary>
        private readonly Dictionary<string, DateTime> remoteConnectingSince =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names for which at least one valid frame reached RenderRemoteFrame; membership switches
        /// the refresh status from the connecting timer to "Remote video" or "Video / muted".
        /// </summary>
        private readonly HashSet<string> remoteUsersWithFrames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards pendingLocalFrame, pendingRemoteFrames and frameDrainQueued, which producer
        /// threads write and the UI-thread drain reads.
        /// </summary>
        private readonly object frameSync = new object();

        /// <summary>
        /// At most one frame per remote user; a newer frame overwrites an undrained older one, so
        /// intermediate frames are dropped rather than queued.
        /// </summary>
        private readonly Dictionary<string, CameraConferenceVideoFrame> pendingRemoteFrames =
            new Dictionary<string, CameraConferenceVideoFrame>(StringComparer.OrdinalIgnoreCase);

        private CameraConferenceVideoFrame pendingLocalFrame;
        /// <summary>
        /// True from the moment a drain is posted to the dispatcher until that drain starts, so
        /// only one DrainLatestFrames is waiting at a time.
        /// </summary>
        private bool frameDrainQueued;
        private bool disposed;

        internal CameraConferenceFramePresentationController(
            CameraConferenceParticipantStore participantStore,
            Dispatcher dispatcher,
            Func<string, string> cleanUserName,
            Func<string> currentUserName,
            Func<bool> isJoined,
            Func<bool> isPreviewOn,
            Func<bool> isCameraOn,
            Func<IEnumerable<CameraConferenceParticipant>> getParticipants,
            Func<WrapPanel> getRemotePanel,
            Action refreshDiagnostics)
        {
            this.participantStore = participantStore ?? throw new ArgumentNullException(nameof(participantStore));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.cleanUserName = cleanUserName ?? throw new ArgumentNullException(nameof(cleanUserName));
            this.currentUserName = currentUserName ?? throw new ArgumentNullException(nameof(currentUserName));
            this.isJoined = isJoined ?? throw new ArgumentNullException(nameof(isJoined));
            this.isPreviewOn = isPreviewOn ?? throw new ArgumentNullException(nameof(isPreviewOn));
            this.isCameraOn = isCameraOn ?? throw new ArgumentNullException(nameof(isCameraOn));
            this.getParticipants = getParticipants ?? throw new ArgumentNullException(nameof(getParticipants));
            this.getRemotePanel = getRemotePanel ?? throw new ArgumentNullException(nameof(getRemotePanel));
            this.refreshDiagnostics = refreshDiagnostics;
        }

        internal void UpdateLocalTile()
        {
            if (disposed)
            {
                return;
            }

            // Calls from other threads are re-run on the UI thread and block until it finishes;
            // during dispatcher shutdown they are dropped instead.
            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                dispatcher.Invoke(new Action(UpdateLocalTile), DispatcherPriority.Background);
                return;
            }

            CameraConferenceVideoTile tile = participantStore.LocalTile;
            if (tile == null)
            {
                return;
            }

            bool previewOn = isPreviewOn();
            bool cameraOn = isCameraOn();
            string userName = currentUserName();

            tile.MinHeight = 0;
            tile.HorizontalAlignment = HorizontalAlignment.Stretch;
            tile.VerticalAlignment = VerticalAlignment.Stretch;
            // A blank current name becomes "You (You)"; a name like "host1" becomes "host1 (You)".
            tile.SetUserName((string.IsNullOrWhiteSpace(userName) ? "You" : userName) + " (You)");
            tile.SetVideoActive(previewOn && cameraOn);
            // Quality reads 100 once joined and 75 while only previewing.
            tile.SetQuality(isJoined() ? 100 : 75);
            tile.SetPinned(false);

            // Status precedence: camera off clears the frame and wins, then preview on gives
            // "Local preview", and camera on with preview off leaves "Preview standby" with video
            // inactive.
            if (!cameraOn)
            {
                tile.ClearVideoFrame();
                tile.SetStatus("Camera off");
                return;
            }

            if (previewOn)
            {
                tile.SetStatus("Local preview");
                return;
            }

            tile.SetStatus("Preview standby");
        }

        internal CameraConferenceVideoTile GetOrCreateRemoteTile(string userName)
        {
            if (disposed)
            {
                return null;
            }

            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return null;
                }

                string requestedUserName = userName;
                return dispatcher.Invoke(
                    () => GetOrCreateRemoteTile(requestedUserName),
                    DispatcherPriority.Background);
            }

            // Cleaning happens before lookup, so RemoteTiles keys are always cleaned names; every
            // blank or uncleanable sender shares the single "Unknown" tile.
            userName = cleanUserName(userName);
            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = "Unknown";
            }

            CameraConferenceVideoTile tile;
            // An entry stored with a null value counts as missing and is replaced by a fresh tile.
            if (participantStore.RemoteTiles.TryGetValue(userName, out tile) && tile != null)
            {
                return tile;
            }

            tile = new CameraConferenceVideoTile
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            tile.SetUserName(userName);
            tile.SetVideoActive(false);
            tile.SetStatus("Connecting...");
            tile.SetQuality(85);
            // The tile is registered before any panel is fetched, so when getRemotePanel returns
            // null it is tracked here but not displayed by this method.
            participantStore.RemoteTiles[userName] = tile;

            WrapPanel remotePanel = getRemotePanel();
            if (remotePanel != null && !remotePanel.Children.Contains(tile))
            {
                remotePanel.Children.Add(tile);
            }

            return tile;
        }

        internal void RemoveRemoteTile(string userName)
        {
            if (disposed)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                string requestedUserName = userName;
                dispatcher.Invoke(
                    () => RemoveRemoteTile(requestedUserName),
                    DispatcherPriority.Background);
                return;
            }

            userName = cleanUserName(userName);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return;
            }

            // Status tracking is dropped even when no tile exists, so a returning user starts a
            // fresh connect timeout.
            remoteConnectingSince.Remove(userName);
            remoteUsersWithFrames.Remove(userName);

            CameraConferenceVideoTile tile;
            if (!participantStore.RemoveRemoteTile(userName, out tile))
            {
                return;
            }

            // The tile is detached from whichever Panel currently hosts it, found through its
            // visual parent, rather than assuming the remote panel.
            DependencyObject parent = tile == null ? null : VisualTreeHelper.GetParent(tile);
            Panel parentPanel = parent as Panel;
            if (parentPanel != null && tile != null)
            {
                parentPanel.Children.Remove(tile);
            }
        }

        internal void RefreshParticipantTiles()
        {
            if (disposed)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                dispatcher.Invoke(new Action(RefreshParticipantTiles), DispatcherPriority.Background);
                return;
            }

            // Runs directly because this code is already on the UI thread.
            UpdateLocalTile();

            IEnumerable<CameraConferenceParticipant> participants = getParticipants();
            var activeUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string localUser = currentUserName();

            if (participants != null)
            {
                foreach (CameraConferenceParticipant participant in participants)
                {
                    // The local user is skipped by comparing the raw participant name with the
                    // current user name, before any cleaning.
                    if (participant == null
                        || string.IsNullOrWhiteSpace(participant.UserName)
                        || string.Equals(participant.UserName, localUser, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string remoteUser = cleanUserName(participant.UserName);
                    if (string.IsNullOrWhiteSpace(remoteUser))
                    {
                        continue;
                    }

                    // Marked active before the tile lookup, so a user whose tile comes back null
                    // is still spared by the stale sweep below.
                    activeUsers.Add(remoteUser);
                    CameraConferenceVideoTile tile = GetOrCreateRemoteTile(remoteUser);
                    if (tile == null)
                    {
                        continue;
                    }

                    tile.SetUserName(remoteUser);
                    tile.SetVideoActive(participant.CameraEnabled);
                    if (!participant.CameraEnabled)
                    {
                        tile.ClearVideoFrame();
                    }

                    tile.SetQuality(participant.QualityPercent);
                    // A tile shows pinned if either the participant's own flag or the store's
                    // PinnedUser names this user.
                    tile.SetPinned(participant.IsPinned
                                   || string.Equals(participantStore.PinnedUser, remoteUser, StringComparison.OrdinalIgnoreCase));

                    // Host mute and microphone-off both count as muted for the status texts.
                    bool muted = participant.IsHostMuted || !participant.MicrophoneEnabled;
                    // Branch order sets precedence: camera off, then screen sharing, then received
                    // frames, then the connect timer. Turning the camera off also resets both
                    // trackers, so re-enabling it restarts the timeout.
                    if (!participant.CameraEnabled)
                    {
                        remoteConnectingSince.Remove(remoteUser);
                        remoteUsersWithFrames.Remove(remoteUser);
                        tile.SetStatus(muted ? "Muted / no cam" : "Camera off");
                    }
                    else if (participant.ScreenShareEnabled)
                    {
                        tile.SetStatus("Screen sharing");
                    }
                    else if (remoteUsersWithFrames.Contains(remoteUser))
                    {
                        tile.SetStatus(muted ? "Video / muted" : "Remote video");
                    }
                    else
                    {
                        DateTime connectingSince;
                        // The timer starts at the first refresh that finds the user on camera
                        // without frames, not when the participant joined.
                        if (!remoteConnectingSince.TryGetValue(remoteUser, out connectingSince))
                        {
                            connectingSince = DateTime.UtcNow;
                            remoteConnectingSince[remoteUser] = connectingSince;
                        }

                        tile.SetStatus(DateTime.UtcNow - connectingSince >= RemoteVideoConnectTimeout
                            ? "Video unavailable"
                            : "Connecting video...");
                    }
                }
            }

            // Keys are copied first because RemoveRemoteTile changes RemoteTiles, which cannot be
            // modified while it is being enumerated.
            var staleUsers = new List<string>();
            foreach (string remoteUser in participantStore.RemoteTiles.Keys)
            {
                // Any tile not matched by this pass is removed, including tiles that
                // RenderRemoteFrame created for senders missing from the participant list.
                if (!activeUsers.Contains(remoteUser))
                {
                    staleUsers.Add(remoteUser);
                }
            }

            foreach (string staleUser in staleUsers)
            {
                RemoveRemoteTile(staleUser);
            }
        }

        internal void ClearTiles()
        {
            if (disposed)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                dispatcher.Invoke(new Action(ClearTiles), DispatcherPriority.Background);
                return;
            }

            // Values are snapshotted so each tile can be detached before the dictionary is
            // cleared.
            var tiles = new List<CameraConferenceVideoTile>(participantStore.RemoteTiles.Values);
            foreach (CameraConferenceVideoTile tile in tiles)
            {
                if (tile == null)
                {
                    continue;
                }

                Panel parentPanel = VisualTreeHelper.GetParent(tile) as Panel;
                if (parentPanel != null)
                {
                    parentPanel.Children.Remove(tile);
                }
            }

            participantStore.RemoteTiles.Clear();
            remoteConnectingSince.Clear();
            remoteUsersWithFrames.Clear();

            WrapPanel remotePanel = getRemotePanel();
            if (remotePanel != null)
            {
                // This removes every child of the remote panel, not only the tiles tracked in
                // RemoteTiles.
                remotePanel.Children.Clear();
            }

            // The local tile is kept and re-rendered from the current camera and preview flags.
            UpdateLocalTile();
        }

        internal void PresentLocalFrame(CameraConferenceVideoFrame frame)
        {
            // Invalid or null frames are dropped before any locking.
            if (disposed || frame == null || !frame.IsValid)
            {
                return;
            }

            lock (frameSync)
            {
                // Replaces any local frame not yet drained; only the newest is rendered.
                pendingLocalFrame = frame;
                QueueFrameDrainLocked();
            }
        }

        internal void PresentRemoteFrame(CameraConferenceVideoFrame frame)
        {
            if (disposed || frame == null || !frame.IsValid)
            {
                return;
            }

            // The sender is cleaned so the key matches the tile keys; names that clean to the same
            // value share one pending slot.
            string remoteUser = cleanUserName(frame.UserName);
            if (string.IsNullOrWhiteSpace(remoteUser))
            {
                return;
            }

            lock (frameSync)
            {
                pendingRemoteFrames[remoteUser] = frame;
                QueueFrameDrainLocked();
            }
        }

        private void QueueFrameDrainLocked()
        {
            // Callers hold frameSync. BeginInvoke does not block, so producer threads never wait
            // for UI rendering; a drain already queued or a shutting-down dispatcher makes this a
            // no-op.
            if (frameDrainQueued || disposed || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            frameDrainQueued = true;
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DrainLatestFrames));
        }

        private void DrainLatestFrames()
        {
            CameraConferenceVideoFrame localFrame;
            Dictionary<string, CameraConferenceVideoFrame> remoteFrames;

            lock (frameSync)
            {
                // Cleared first, so any frame presented from here on schedules a new drain instead
                // of relying on this one.
                frameDrainQueued = false;
                if (disposed)
                {
                    pendingLocalFrame = null;
                    pendingRemoteFrames.Clear();
                    return;
                }

                localFrame = pendingLocalFrame;
                pendingLocalFrame = null;
                // Pending frames are copied out and cleared inside the lock, so rendering runs
                // outside it and producers are not blocked by UI work.
                remoteFrames = new Dictionary<string, CameraConferenceVideoFrame>(pendingRemoteFrames, StringComparer.OrdinalIgnoreCase);
                pendingRemoteFrames.Clear();
            }

            // If one render throws, the rest of this batch is skipped and logged; those frames
            // were already removed from pending and are not retried.
            try
            {
                RenderLocalFrame(localFrame);
                foreach (KeyValuePair<string, CameraConferenceVideoFrame> entry in remoteFrames)
                {
                    RenderRemoteFrame(entry.Key, entry.Value);
                }

                refreshDiagnostics?.Invoke();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CameraConferenceFramePresentationController frame drain failed.", ex);
            }

            lock (frameSync)
            {
                // Makes sure frames that arrived during rendering get a drain;
                // QueueFrameDrainLocked returns early if a producer already scheduled one.
                if (!disposed && (pendingLocalFrame != null || pendingRemoteFrames.Count > 0))
                {
                    QueueFrameDrainLocked();
                }
            }
        }

        private void RenderLocalFrame(CameraConferenceVideoFrame frame)
        {
            CameraConferenceVideoTile tile = participantStore.LocalTile;
            if (tile == null)
            {
                return;
            }

            // Here either flag being off clears the tile and shows "Camera off".
            if (!isCameraOn() || !isPreviewOn())
            {
                tile.ClearVideoFrame();
                tile.SetStatus("Camera off");
                return;
            }

            // The frame is null when only remote frames were pending; the tile is then left as it
            // is.
            if (frame != null && frame.IsValid)
            {
                tile.SetVideoActive(true);
                tile.SetStatus("Local preview");
                tile.RenderVideoFrame(frame);
            }
        }

        private void RenderRemoteFrame(string remoteUser, CameraConferenceVideoFrame frame)
        {
            if (frame == null || !frame.IsValid || string.IsNullOrWhiteSpace(remoteUser))
            {
                return;
            }

            // A frame from a user without a tile creates one, which a later refresh removes if
            // that user is not in the participant list.
            CameraConferenceVideoTile tile = GetOrCreateRemoteTile(remoteUser);
            if (tile == null)
            {
                return;
            }

            // Moves the user from the connect timer to the has-frames set, so refreshes stop
            // counting toward "Video unavailable".
            remoteConnectingSince.Remove(remoteUser);
            remoteUsersWithFrames.Add(remoteUser);
            tile.SetVideoActive(true);
            tile.SetStatus("Remote video");

            // Status is updated even when the tile is not attached to a presentation source or not
            // visible; only the pixel rendering is skipped.
            if (PresentationSource.FromVisual(tile) == null || !tile.IsVisible)
            {
                return;
            }

            tile.RenderVideoFrame(frame);
        }

        internal void Dispose()
        {
            // The flag is set before the pending frames are cleared, so a drain already posted to
            // the dispatcher discards what it finds. Tiles are not detached from any panel here.
            disposed = true;
            remoteConnectingSince.Clear();
            remoteUsersWithFrames.Clear();

            lock (frameSync)
            {
                pendingLocalFrame = null;
                pendingRemoteFrames.Clear();
                frameDrainQueued = false;
            }
        }
    }
}
