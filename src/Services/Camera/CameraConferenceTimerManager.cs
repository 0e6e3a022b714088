/*
 * Tracks the loopback test timer so it can be stopped or dropped in one place; IsIdle is true when
 * no timer is set or it is not running.
 */
using System;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceTimerManager : IDisposable
    {
        internal DispatcherTimer LoopbackTestTimer { get; set; }
        internal bool IsIdle => LoopbackTestTimer == null || !LoopbackTestTimer.IsEnabled;

        internal void StopAll()
        {
            Stop(LoopbackTestTimer);
        }

        /// <summary>
        /// Stops the timer before dropping the reference; calling this again finds a null timer and
        /// returns.
        /// </summary>
        internal void ReleaseAll()
        {
            StopAll();
            LoopbackTestTimer = null;
        }

        public void Dispose()
        {
            ReleaseAll();
        }

        private static void Stop(DispatcherTimer timer)
        {
            if (timer == null)
                return;

            try
            {
                timer.Stop();
            }
            catch
            {
                // Timers may already be released during window close.
            }
        }
    }
}
