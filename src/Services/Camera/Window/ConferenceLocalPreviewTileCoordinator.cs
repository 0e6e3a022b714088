using System;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns the single local preview tile and decides when it is attached to the layout through the
    /// supplied callbacks.
    /// </summary>
    internal sealed class ConferenceLocalPreviewTileCoordinator
    {
        private readonly Action<CameraConferenceVideoTile> attach;
        private readonly Action<CameraConferenceVideoTile> detach;
        private readonly Func<bool> isCameraEnabled;
        private CameraConferenceVideoTile localTile;
        private long attachmentGeneration;
        private bool isAttached;

        internal ConferenceLocalPreviewTileCoordinator(
            Action<CameraConferenceVideoTile> attach,
            Action<CameraConferenceVideoTile> detach,
            Func<bool> isCameraEnabled)
        {
            this.attach = attach;
            this.detach = detach;
            this.isCameraEnabled = isCameraEnabled;
        }

        /// <summary>
        /// The same tile instance is reused across calls, so its bitmap and visual parent survive
        /// name or camera-state refreshes.
        /// </summary>
        internal CameraConferenceVideoTile GetOrCreate(string displayName)
        {
            if (localTile == null)
                localTile = new CameraConferenceVideoTile();

            localTile.SetUserName(displayName);
            // A null camera-state callback is treated as camera off.
            localTile.SetStatus(isCameraEnabled != null && isCameraEnabled() ? "Local preview" : "Camera off");
            return localTile;
        }

        internal CameraConferenceVideoTile CurrentTile
        {
            get { return localTile; }
        }

        /// <summary>
        /// Attaches at most once per tile lifetime; only Detach clears the flag that allows another
        /// attach.
        /// </summary>
        internal void Reattach()
        {
            if (localTile == null || attach == null)
                return;

            // Once Avalon has run the first measure/arrange pass, detaching and
            // immediately attaching the same WriteableBitmap can leave the Image
            // element visually detached without producing another LayoutUpdated
            // notification. Switching camera devices only replaces bitmap pixels,
            // so the initial visual parent remains valid and does not need a
            // destructive detach/reattach cycle.
            if (isAttached)
                return;

            // The generation only increases and appears in the log, so one attach can be matched
            // to the detach that follows it.
            attachmentGeneration++;
            attach(localTile);
            isAttached = true;
            AppLogger.Info(
                "Conference local preview attached. generation=" +
                attachmentGeneration +
                ", loaded=" +
                localTile.IsLoaded +
                ", cameraEnabled=" +
                (isCameraEnabled != null && isCameraEnabled()));
        }

        /// <summary>
        /// Runs the detach callback even when there is no tile, passing null, so the callback has
        /// to accept null.
        /// </summary>
        internal void Detach()
        {
            if (detach != null)
                detach(localTile);

            isAttached = false;
            if (localTile != null)
                AppLogger.Info("Conference local preview detached. generation=" + attachmentGeneration);

            // Dropping the tile means the next GetOrCreate builds a new one and Reattach can
            // attach it again.
            localTile = null;
        }
    }
}
