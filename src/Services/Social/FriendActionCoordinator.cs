/*
 * Holds at most one pending friend action and its target. It runs a 12-second DispatcherTimer on
 * the supplied dispatcher that reports the pair through timeoutCallback if neither Complete nor
 * Cancel arrives first. Begin replaces whatever was pending and restarts the clock.
 * ShouldReplacePendingAction tells callers whether a new action may displace the pending one.
 */
using System;
using System.Windows.Threading;

namespace ObneBex.Services.Social
{
    /// <summary>
    /// Correlates one asynchronous friend-control response using the server's
    /// stateless ACTION/STATUS shape and owns the matching timeout clock.
    /// </summary>
    internal sealed class FriendActionCoordinator : IDisposable
    {
        private readonly Dispatcher dispatcher;
        private readonly Action<string, string> timeoutCallback;
        private DispatcherTimer timeoutTimer;
        private bool disposed;

        internal FriendActionCoordinator(
            Dispatcher dispatcher,
            Action<string, string> timeoutCallback)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.timeoutCallback = timeoutCallback
                ?? throw new ArgumentNullException(nameof(timeoutCallback));
        }

        internal string PendingAction { get; private set; } = string.Empty;

        internal string PendingTarget { get; private set; } = string.Empty;

        internal bool HasPendingAction
        {
            get { return !string.IsNullOrWhiteSpace(PendingAction); }
        }

        /// <summary>
        /// Any non-LIST action returns true; LIST returns true only when nothing is pending or LIST
        /// itself is pending, so a LIST arriving while another action is pending returns false.
        /// </summary>
        internal bool ShouldReplacePendingAction(string action)
        {
            return !string.Equals(action, "LIST", StringComparison.OrdinalIgnoreCase)
                || !HasPendingAction
                || string.Equals(PendingAction, "LIST", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsPending(string action, string targetUsername)
        {
            // Null arguments compare as empty, but HasPendingAction must also be true, so
            // IsPending(null, null) is false once the state is cleared.
            return HasPendingAction
                && string.Equals(PendingAction, action ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    PendingTarget,
                    targetUsername ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsNonListActionPending
        {
            get
            {
                return HasPendingAction
                    && !string.Equals(PendingAction, "LIST", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal void Begin(string action, string targetUsername)
        {
            // Begin after Dispose is ignored, so no timer is recreated once the coordinator is
            // torn down.
            if (disposed)
            {
                return;
            }

            PendingAction = action ?? string.Empty;
            PendingTarget = targetUsername ?? string.Empty;
            EnsureTimer();
            // Calling Stop before Start resets the interval, giving each Begin a full 12 seconds.
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        internal void Complete()
        {
            if (timeoutTimer != null)
            {
                timeoutTimer.Stop();
            }

            PendingAction = string.Empty;
            PendingTarget = string.Empty;
        }

        internal void Cancel()
        {
            // Behaves exactly like Complete; the timer is stopped but kept for reuse.
            Complete();
        }

        private void EnsureTimer()
        {
            if (timeoutTimer != null)
            {
                return;
            }

            timeoutTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(12)
            };
            timeoutTimer.Tick += TimeoutTimer_Tick;
        }

        private void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops on its first tick, so each Begin yields at most one timeout.
            if (timeoutTimer != null)
            {
                timeoutTimer.Stop();
            }

            if (!HasPendingAction)
            {
                return;
            }

            string action = PendingAction;
            string target = PendingTarget;
            // State is cleared before the callback runs, so the callback can call Begin for a
            // retry without that new action being erased afterwards.
            PendingAction = string.Empty;
            PendingTarget = string.Empty;
            timeoutCallback(action, target);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (timeoutTimer != null)
            {
                timeoutTimer.Stop();
                // Unhooking the handler and dropping the timer stops any later tick from firing
                // the callback.
                timeoutTimer.Tick -= TimeoutTimer_Tick;
                timeoutTimer = null;
            }

            PendingAction = string.Empty;
            PendingTarget = string.Empty;
        }
    }
}
