/*
 * Shows or hides the invite, kick and admin buttons from a snapshot returned by the provider,
 * applying it on the dispatcher thread. RefreshAfterAuthorityChange presents at once and then
 * again at staged delays, so a snapshot that changes shortly afterwards is still shown. A
 * generation counter and a cancellation source let each new call supersede the previous run, and
 * Dispose stops any run still in progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObneBex.Services.Permissions
{
    /// <summary>
    /// Defaults are false and null, so an empty snapshot hides all three buttons.
    /// </summary>
    internal sealed class HostActionPermissionSnapshot
    {
        internal bool InviteAvailable { get; set; }
        internal bool KickAvailable { get; set; }
        internal bool AdminAvailable { get; set; }
        internal string InviteToolTip { get; set; }
        internal string KickToolTip { get; set; }
        internal string AdminToolTip { get; set; }
    }

    /// <summary>
    /// Presents host-only actions from a permission snapshot.
    /// The controller never grants authority; it only presents and refreshes UI state.
    /// </summary>
    internal sealed class HostActionPermissionController : IDisposable
    {
        private readonly Dispatcher dispatcher;
        private readonly Button inviteButton;
        private readonly Button kickButton;
        private readonly Button adminButton;
        private readonly Func<HostActionPermissionSnapshot> snapshotProvider;
        private readonly Action<string> infoLogger;
        private readonly Action<string, Exception> errorLogger;
        /// <summary>
        /// Bumped by each refresh request and by Dispose; a run continues only while its captured
        /// value is still current.
        /// </summary>
        private int refreshGeneration;
        private CancellationTokenSource refreshCancellation;
        private bool disposed;

        internal HostActionPermissionController(
            Dispatcher dispatcher,
            Button inviteButton,
            Button kickButton,
            Button adminButton,
            Func<HostActionPermissionSnapshot> snapshotProvider,
            Action<string> infoLogger,
            Action<string, Exception> errorLogger)
        {
            this.dispatcher = dispatcher;
            this.inviteButton = inviteButton;
            this.kickButton = kickButton;
            this.adminButton = adminButton;
            this.snapshotProvider = snapshotProvider;
            this.infoLogger = infoLogger;
            this.errorLogger = errorLogger;
        }

        internal void Present(string reason)
        {
            if (disposed)
                return;

            try
            {
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Re-enters on the UI thread at Loaded priority, so the snapshot is read and
                    // applied there rather than on the calling thread.
                    dispatcher.BeginInvoke(new Action(() => Present(reason)), DispatcherPriority.Loaded);
                    return;
                }

                // Without a provider every flag is false, so all buttons are hidden.
                var snapshot = snapshotProvider != null
                    ? snapshotProvider()
                    : new HostActionPermissionSnapshot();

                Apply(inviteButton, snapshot.InviteAvailable, snapshot.InviteToolTip);
                Apply(kickButton, snapshot.KickAvailable, snapshot.KickToolTip);
                Apply(adminButton, snapshot.AdminAvailable, snapshot.AdminToolTip);

                if (inviteButton != null)
                    inviteButton.Content = "INVITE";
            }
            catch (Exception ex)
            {
                if (errorLogger != null)
                    errorLogger("Host action permission presentation failed. Reason=" + reason, ex);
            }
        }

        internal void RefreshAfterAuthorityChange(string reason)
        {
            if (disposed)
                return;

            // The new source replaces the old one atomically before the old one is cancelled, so a
            // stale run stops at its next delay or check.
            int generation = Interlocked.Increment(ref refreshGeneration);
            CancellationTokenSource cancellation = new CancellationTokenSource();
            CancellationTokenSource previous = Interlocked.Exchange(ref refreshCancellation, cancellation);
            if (previous != null)
            {
                try { previous.Cancel(); }
                catch (ObjectDisposedException) { }
            }

            Present(reason + " immediate");
            RunStabilizedRefreshAsync(generation, reason, cancellation);
        }

        /// <summary>
        /// Delays are awaited in sequence, so presentations land at about 0, 120, 380, 900 and 1800
        /// ms after the run starts. Each step first checks cancellation, disposal, generation and
        /// dispatcher shutdown. The first step runs at Loaded priority, later ones at the lower
        /// ContextIdle priority.
        /// </summary>
        private async Task RunStabilizedRefreshAsync(int generation, string reason, CancellationTokenSource cancellation)
        {
            try
            {
                CancellationToken token = cancellation.Token;
                int[] delays = { 0, 120, 260, 520, 900 };
                for (int index = 0; index < delays.Length; index++)
                {
                    if (delays[index] > 0)
                        await Task.Delay(delays[index], token);

                    token.ThrowIfCancellationRequested();
                    if (disposed || generation != Volatile.Read(ref refreshGeneration))
                        return;

                    if (dispatcher == null || dispatcher.HasShutdownStarted)
                        return;

                    await dispatcher.InvokeAsync(
                        () => Present(reason + " stabilized " + (index + 1)),
                        index == 0 ? DispatcherPriority.Loaded : DispatcherPriority.ContextIdle);
                }

                // Logs the final snapshot only for a run that was not superseded or disposed.
                if (infoLogger != null && !disposed && generation == Volatile.Read(ref refreshGeneration))
                {
                    HostActionPermissionSnapshot final = snapshotProvider();
                    infoLogger("Host actions authority refresh (" + reason + "): invite=" + final.InviteAvailable + ", kick=" + final.KickAvailable + ", admin=" + final.AdminAvailable);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (errorLogger != null)
                    errorLogger("Host action stabilized refresh failed. Reason=" + reason, ex);
            }
            finally
            {
                // Clears the field only if it still holds this run's source, so a newer run's
                // source is kept, then disposes this one.
                Interlocked.CompareExchange(ref refreshCancellation, null, cancellation);
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Unavailable buttons are collapsed and removed from focus, tab order and hit testing, not
        /// just disabled. The tooltip is still set for the collapsed state.
        /// </summary>
        private static void Apply(Button control, bool available, string availableToolTip)
        {
            if (control == null)
                return;

            control.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            control.IsEnabled = available;
            control.IsHitTestVisible = available;
            control.Focusable = available;
            control.IsTabStop = available;
            control.ToolTip = available ? availableToolTip : "This action is not available in the current session.";
        }

        public void Dispose()
        {
            // Setting the flag and bumping the generation stops a run at its next check even if it
            // is past its last delay.
            disposed = true;
            Interlocked.Increment(ref refreshGeneration);
            CancellationTokenSource cancellation = Interlocked.Exchange(ref refreshCancellation, null);
            if (cancellation != null)
            {
                try { cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
