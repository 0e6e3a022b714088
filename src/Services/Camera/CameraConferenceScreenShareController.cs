/*
 * Forwards screen-share toggles to the shared media service, and labels each captured frame as
 * local before publishing it there.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceScreenShareController
    {
        private readonly CameraConferenceMediaService mediaService;

        internal CameraConferenceScreenShareController(CameraConferenceMediaService mediaService)
        {
            this.mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
        }

        /// <summary>
        /// Null frames are dropped, and the frame is changed in place: a blank user name gives
        /// "Local screen share", and "pilot" gives "pilot screen".
        /// </summary>
        internal void PublishFrame(CameraConferenceVideoFrame frame, string localUserName)
        {
            if (frame == null)
                return;

            frame.UserName = string.IsNullOrWhiteSpace(localUserName)
                ? "Local screen share"
                : localUserName + " screen";
            frame.IsLocal = true;
            mediaService.PublishScreenShareFrame(frame);
        }

        internal Task SetEnabledAsync(bool enabled)
        {
            return mediaService.SetScreenShareEnabledAsync(enabled);
        }
    }
}
