/*
 * Stops the accept-button flash through the visual timer controller when one exists, and logs any
 * failure instead of throwing it.
 */
using System;
using ObneBex.Services.Camera;

namespace ObneBex
{
    public partial class MainWindow
    {
        private void StopCameraConferenceAcceptFlash()
        {
            try
            {
                if (cameraConferenceVisualTimerController != null)
                {
                    cameraConferenceVisualTimerController.StopAcceptFlash();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopCameraConferenceAcceptFlash failed.", ex);
            }
        }
    }
}
