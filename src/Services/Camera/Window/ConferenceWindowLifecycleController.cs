/*
 * Controls how the conference window closes. If the user is still joined, closing asks for
 * confirmation and cancels that first close. It then leaves the conference with an eight-second
 * limit, runs cleanup, and asks the window to close again. closeAfterLeave lets the repeated
 * Closing event pass straight through, cleanupCompleted makes cleanup run at most once, and
 * closeOperationRunning drops a second leave-and-close started while one is in progress. Network
 * leave failures and timeouts are logged and do not stop local teardown or the close.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns conference leave-before-close and media cleanup lifecycle.
    /// </summary>
    internal sealed class ConferenceWindowLifecycleController
    {
        private readonly System.Windows.Window owner;
        private readonly Func<CameraConferenceMediaState> mediaStateProvider;
        private readonly Func<Task> leaveConferenceAsync;
        private readonly Func<string, Func<Task>, Task> runBusyAsync;
        private readonly Action requestClose;
        private readonly Action cleanup;
        /// <summary>
        /// Once set to true it is never reset, so every later Closing event goes straight through.
        /// </summary>
        private bool closeAfterLeave;
        private bool closeOperationRunning;
        private bool cleanupCompleted;

        public ConferenceWindowLifecycleController(System.Windows.Window owner,
            Func<CameraConferenceMediaState> mediaStateProvider,
            Func<Task> leaveConferenceAsync,
            Func<string, Func<Task>, Task> runBusyAsync,
            Action requestClose,
            Action cleanup)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.mediaStateProvider = mediaStateProvider ?? throw new ArgumentNullException(nameof(mediaStateProvider));
            this.leaveConferenceAsync = leaveConferenceAsync ?? throw new ArgumentNullException(nameof(leaveConferenceAsync));
            this.runBusyAsync = runBusyAsync ?? throw new ArgumentNullException(nameof(runBusyAsync));
            this.requestClose = requestClose ?? throw new ArgumentNullException(nameof(requestClose));
            this.cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        }

        public bool IsCloseAuthorized
        {
            get { return closeAfterLeave; }
        }

        /// <summary>
        /// Allows the close and releases media without any network leave or prompt.
        /// </summary>
        public void PrepareForApplicationShutdown()
        {
            closeAfterLeave = true;
            CleanupOnce();
        }

        public async Task LeaveAndCloseAsync()
        {
            // A leave-and-close started while another is running returns at once; the flag is
            // reset in finally, so a later attempt can run again.
            if (closeOperationRunning) return;
            closeOperationRunning = true;
            Exception leaveFailure = null;
            try
            {
                CameraConferenceMediaState mediaState = mediaStateProvider();
                if (mediaState != null && mediaState.Joined)
                {
                    try
                    {
                        // The leave goes through the busy wrapper, so its status text and busy
                        // state come from the owner.
                        Task leaveTask = runBusyAsync("Leaving conference...", leaveConferenceAsync);
                        // Races the leave against an 8-second delay. On timeout the leave task is
                        // not cancelled; it keeps running while local teardown continues.
                        Task completed = await Task.WhenAny(leaveTask, Task.Delay(TimeSpan.FromSeconds(8))).ConfigureAwait(true);
                        if (!ReferenceEquals(completed, leaveTask))
                            throw new TimeoutException("Conference leave timed out; local media teardown will continue.");
                        // Awaiting the already finished task rethrows its exception, so a failed
                        // leave reaches the catch below.
                        await leaveTask.ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        leaveFailure = ex;
                        AppLogger.Error("Conference network leave failed; continuing local media teardown.", ex);
                    }
                }
                // Set before requestClose so the Closing event it raises takes the authorized
                // early return instead of prompting again.
                closeAfterLeave = true;
                CleanupOnce();
                requestClose();
                if (leaveFailure != null)
                    AppLogger.Info("Conference closed locally after a failed network leave.");
            }
            finally
            {
                closeOperationRunning = false;
            }
        }

        public async Task HandleClosingAsync(CancelEventArgs e)
        {
            // Closing must pass its event args, because cancellation is reported through them.
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (closeAfterLeave)
            {
                CleanupOnce();
                return;
            }

            CameraConferenceMediaState mediaState = mediaStateProvider();
            // Without a joined conference there is nothing to leave, so the close goes ahead with
            // no prompt.
            if (mediaState == null || !mediaState.Joined)
            {
                closeAfterLeave = true;
                CleanupOnce();
                return;
            }

            MessageBoxResult confirm = RczMessageBox.Show(owner,
                "Leave the active conference and close?",
                "Leave Conference",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                // Answering No keeps the window open and leaves the conference untouched.
                e.Cancel = true;
                return;
            }

            // Answering Yes also cancels this close; the real close comes from requestClose once
            // leave and cleanup have run.
            e.Cancel = true;
            try
            {
                // Yield so the Closing event finishes before the window is asked to close again.
                await Task.Yield();
                await LeaveAndCloseAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConferenceWindowLifecycleController.HandleClosingAsync failed.", ex);
                e.Cancel = true;
            }
        }

        private void CleanupOnce()
        {
            // The flag is set before calling cleanup, so a cleanup that throws is logged once and
            // never retried.
            if (cleanupCompleted) return;
            cleanupCompleted = true;
            try
            {
                cleanup();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConferenceWindowLifecycleController cleanup failed.", ex);
            }
        }
    }
}
