/*
 * Writes user-facing text into the empty-chat and connection-overlay TextBlocks. While a
 * connecting or joining title is shown, a timer steps the overlay's progress line through four
 * fixed stage labels. PresentConnection records whether the overlay is visible; PresentEmptyChat
 * reads that flag and leaves the empty-state text alone while the overlay is up, a welcome card is
 * requested or messages exist. The timer is created on first use, restarted for each progress
 * state, and stopped at the last stage or when the overlay hides. Dispose unhooks it. Each
 * TextBlock may be null and is then skipped.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Services.UI
{
    // Owns the connection-screen copy and the chat empty-state copy.
    // The owner must construct and use it on the UI dispatcher.
    internal sealed class ConnectionExperiencePresentationController : IDisposable
    {
        /// <summary>
        /// Used only as the thread for the progress timer; it is not null-checked here.
        /// </summary>
        private readonly Dispatcher dispatcher;
        private readonly TextBlock emptyTitle;
        private readonly TextBlock emptyDetail;
        private readonly TextBlock emptyTip;
        private readonly TextBlock overlayTitle;
        private readonly TextBlock overlayDetail;
        private readonly TextBlock overlayGlyph;
        private readonly TextBlock overlayProgress;

        private DispatcherTimer progressTimer;
        private int progressStageIndex;
        private bool disposed;

        /// <summary>
        /// Shown in this order, one per timer tick; the cycle stops on the last entry rather than
        /// wrapping.
        /// </summary>
        private static readonly string[] ProgressStages =
        {
            "Resolving server…",
            "Opening secure channel…",
            "Handshaking…",
            "Joining room…"
        };

        internal ConnectionExperiencePresentationController(
            Dispatcher dispatcher,
            TextBlock emptyTitle,
            TextBlock emptyDetail,
            TextBlock emptyTip,
            TextBlock overlayTitle,
            TextBlock overlayDetail,
            TextBlock overlayGlyph,
            TextBlock overlayProgress)
        {
            this.dispatcher = dispatcher;
            this.emptyTitle = emptyTitle;
            this.emptyDetail = emptyDetail;
            this.emptyTip = emptyTip;
            this.overlayTitle = overlayTitle;
            this.overlayDetail = overlayDetail;
            this.overlayGlyph = overlayGlyph;
            this.overlayProgress = overlayProgress;
        }

        /// <summary>
        /// Set by PresentConnection and cleared by Dispose. It gates both PresentEmptyChat and each
        /// timer tick.
        /// </summary>
        internal bool IsOverlayVisible { get; private set; }

        internal void PresentEmptyChat(
            bool hasMessages,
            bool connectionActive,
            bool firstRoomWelcomeRequested)
        {
            // Any of these conditions leaves the existing text unchanged. Without a title or
            // detail block, nothing is written, not even the tip.
            if (disposed ||
                hasMessages ||
                IsOverlayVisible ||
                firstRoomWelcomeRequested ||
                emptyTitle == null ||
                emptyDetail == null)
            {
                return;
            }

            if (connectionActive)
            {
                emptyTitle.Text = "NO MESSAGES YET";
                emptyDetail.Text = "This room is ready. Be the first to send a message.";
                if (emptyTip != null)
                    emptyTip.Text = "Tip: Type a message below, or wait for someone else to start the conversation.";
            }
            else
            {
                emptyTitle.Text = "CHAT IS READY";
                emptyDetail.Text = "Sign in and join a room to start the conversation.";
                if (emptyTip != null)
                    emptyTip.Text = "Tip: Press Join Room, or wait for the first message after connecting.";
            }
        }

        internal void PresentConnection(string title, string detail, bool visible, bool isError)
        {
            if (disposed)
                return;

            // Recorded first so PresentEmptyChat and the next tick see the new visibility.
            IsOverlayVisible = visible;

            // Copy cycling is a visual "working" indicator only. It must start and stop
            // with the already-sequenced overlay state; it must never create connection
            // state or send commands by itself.
            if (visible && !isError && IsProgressState(title))
                StartProgressCycle();
            else
                StopProgressCycle();

            if (overlayTitle != null)
            {
                // A blank title shows as "CONNECTION STATUS". IsProgressState saw the raw title,
                // so a blank title never starts the cycle.
                overlayTitle.Text = string.IsNullOrWhiteSpace(title) ? "CONNECTION STATUS" : title;
                // A fresh brush on each call: light red for errors, otherwise near-white.
                overlayTitle.Foreground = new SolidColorBrush(
                    isError
                        ? System.Windows.Media.Color.FromRgb(255, 112, 112)
                        : System.Windows.Media.Color.FromRgb(244, 253, 255));
            }

            if (overlayDetail != null)
                overlayDetail.Text = detail ?? string.Empty;

            if (overlayGlyph != null)
            {
                // Example: ("CONNECTED", "", false, false) shows "✓"; any error shows "!" whatever
                // the visibility.
                overlayGlyph.Text = isError ? "!" : (visible ? "…" : "✓");
                overlayGlyph.Foreground = new SolidColorBrush(
                    isError
                        ? System.Windows.Media.Color.FromRgb(255, 112, 112)
                        : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(125, 251, 255)));
            }
        }

        /// <summary>
        /// Case-insensitive substring test. Example: "Joining lobby" matches, while "CONNECTED"
        /// does not, since it lacks "CONNECTING".
        /// </summary>
        private static bool IsProgressState(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return false;

            return title.IndexOf("CONNECTING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   title.IndexOf("RECONNECTING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   title.IndexOf("JOINING", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void StartProgressCycle()
        {
            if (overlayProgress == null)
                return;

            // Each start begins again from the first label. Moving from a CONNECTING title to a
            // JOINING title restarts at "Resolving server…".
            progressStageIndex = 0;
            overlayProgress.Text = ProgressStages[progressStageIndex];
            overlayProgress.Visibility = System.Windows.Visibility.Visible;

            // Created once, at Background priority on the owner's dispatcher, with the Tick
            // handler attached once.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(950)
                };
                progressTimer.Tick += ProgressTimer_Tick;
            }

            // Stop before Start gives the first label a full 950 ms from now.
            progressTimer.Stop();
            progressTimer.Start();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            // A tick arriving after the overlay was hidden, or with no progress block, stops the
            // cycle and hides the line.
            if (!IsOverlayVisible || overlayProgress == null)
            {
                StopProgressCycle();
                return;
            }

            // Example timing: the labels appear at 0, 950, 1900 and 2850 ms, and the tick at 3800
            // ms stops the timer.
            if (progressStageIndex < ProgressStages.Length - 1)
            {
                progressStageIndex++;
                overlayProgress.Text = ProgressStages[progressStageIndex];
            }
            else if (progressTimer != null)
            {
                // Leave the overlay on the final "Joining room…" message until
                // another state is presented. This prevents the UI from implying
                // progress past what is known.
                progressTimer.Stop();
            }
        }

        /// <summary>
        /// Works before the timer exists. It resets the index and both hides and clears the
        /// progress line.
        /// </summary>
        private void StopProgressCycle()
        {
            if (progressTimer != null)
                progressTimer.Stop();

            progressStageIndex = 0;
            if (overlayProgress != null)
            {
                overlayProgress.Visibility = System.Windows.Visibility.Collapsed;
                overlayProgress.Text = string.Empty;
            }
        }

        /// <summary>
        /// Repeat calls return early. The overlay and empty-state text are left as they are; only
        /// the timer is stopped and released.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            IsOverlayVisible = false;
            StopProgressCycle();

            if (progressTimer != null)
            {
                progressTimer.Tick -= ProgressTimer_Tick;
                progressTimer = null;
            }
        }
    }
}
