/*
 * Runs two dispatcher timers that animate the camera UI. One pulses FlashFrame on the local tile
 * while preview is on and on every remote tile; the other alternates the accept button between two
 * tones. The local tile, preview state and remote tiles are read through delegates on each tick,
 * so the timers use current values without holding tiles themselves. The pulse timer is created
 * once and runs until Dispose. The accept flash can be started, stopped and restarted.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceVisualTimerController : IDisposable
    {
        private readonly Func<CameraConferenceVideoTile> getLocalTile;
        private readonly Func<bool> getPreviewOn;
        private readonly Func<System.Collections.Generic.IEnumerable<CameraConferenceVideoTile>> getRemoteTiles;
        private readonly Action<string> addHistory;
        private DispatcherTimer tilePulseTimer;
        private DispatcherTimer acceptFlashTimer;
        private Button acceptButton;
        private bool acceptFlashFlip;

        internal bool IsIdle =>
            (tilePulseTimer == null || !tilePulseTimer.IsEnabled) &&
            (acceptFlashTimer == null || !acceptFlashTimer.IsEnabled);

        /// <summary>
        /// Any delegate may be null; they are invoked with null-conditional calls.
        /// </summary>
        internal CameraConferenceVisualTimerController(
            Func<CameraConferenceVideoTile> getLocalTile,
            Func<bool> getPreviewOn,
            Func<System.Collections.Generic.IEnumerable<CameraConferenceVideoTile>> getRemoteTiles,
            Action<string> addHistory)
        {
            this.getLocalTile = getLocalTile;
            this.getPreviewOn = getPreviewOn;
            this.getRemoteTiles = getRemoteTiles;
            this.addHistory = addHistory;
        }

        /// <summary>
        /// Once the timer exists this returns at once, so repeated calls never add a second
        /// handler; it ticks every 900 ms at background priority.
        /// </summary>
        internal void EnsureTilePulseStarted()
        {
            if (tilePulseTimer != null)
                return;

            tilePulseTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            tilePulseTimer.Tick += TilePulseTimer_Tick;
            tilePulseTimer.Start();
        }

        /// <summary>
        /// Calling again while flashing swaps in the new button and restarts the 350 ms interval
        /// through Stop then Start. The Tick handler is attached only when the timer is first
        /// created.
        /// </summary>
        internal void StartAcceptFlash(Button button, string reason)
        {
            acceptButton = button;
            if (acceptFlashTimer == null)
            {
                acceptFlashTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(350)
                };
                acceptFlashTimer.Tick += AcceptFlashTimer_Tick;
            }

            if (acceptButton != null)
                acceptButton.Content = "ACCEPT !!!";

            acceptFlashTimer.Stop();
            acceptFlashTimer.Start();
            addHistory?.Invoke("ACCEPT flash started: " + (reason ?? string.Empty));
        }

        /// <summary>
        /// Resetting the flip means the next flash turns the button to Success on its first tick.
        /// </summary>
        internal void StopAcceptFlash()
        {
            acceptFlashTimer?.Stop();
            acceptFlashFlip = false;
            ApplyAcceptIdleAppearance();
        }

        /// <summary>
        /// Clears the button only if it is the one being flashed, so releasing an older button
        /// leaves a newer one in place.
        /// </summary>
        internal void ReleaseAcceptButton(Button button)
        {
            if (ReferenceEquals(acceptButton, button))
                acceptButton = null;
        }

        /// <summary>
        /// Errors from the delegates or FlashFrame are logged and not rethrown into the dispatcher.
        /// </summary>
        private void TilePulseTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var local = getLocalTile?.Invoke();
                var localOn = getPreviewOn?.Invoke() ?? false;
                if (local != null && localOn)
                    local.FlashFrame();

                var remotes = getRemoteTiles?.Invoke();
                if (remotes == null)
                    return;

                foreach (var tile in remotes)
                {
                    tile?.FlashFrame();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("CameraConferenceVisualTimerController tile pulse failed.", ex);
            }
        }

        private void AcceptFlashTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (acceptButton == null)
                    return;

                // Each tick flips the tone, so at 350 ms the button alternates between Success and
                // Primary, completing one cycle every 700 ms.
                acceptFlashFlip = !acceptFlashFlip;
                RczSkinManager.ApplyUnifiedButtonTone(
                    acceptButton,
                    acceptFlashFlip ? RczButtonTone.Success : RczButtonTone.Primary);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CameraConferenceVisualTimerController accept flash failed.", ex);
            }
        }

        private void ApplyAcceptIdleAppearance()
        {
            if (acceptButton == null)
                return;

            acceptButton.Content = "ACCEPT";
            RczSkinManager.ApplyUnifiedButtonTone(acceptButton, RczButtonTone.Primary);
        }

        /// <summary>
        /// Handlers are detached before the timers are dropped; the button keeps whatever content
        /// and tone it had at that moment.
        /// </summary>
        public void Dispose()
        {
            if (tilePulseTimer != null)
            {
                tilePulseTimer.Stop();
                tilePulseTimer.Tick -= TilePulseTimer_Tick;
                tilePulseTimer = null;
            }

            if (acceptFlashTimer != null)
            {
                acceptFlashTimer.Stop();
                acceptFlashTimer.Tick -= AcceptFlashTimer_Tick;
                acceptFlashTimer = null;
            }

            acceptButton = null;
            acceptFlashFlip = false;
        }
    }
}
