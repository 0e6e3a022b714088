/*
 * Opens and closes three right-rail panels and keeps each chevron in step with its panel's
 * visibility. Panels are independent: Toggle and Open change only the panel given, so several can
 * be open together. After a panel opens, the scroll viewer is asked to bring it into view on a
 * later dispatcher pass. ApplyStartupStateOnce sets the initial layout a single time per instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObneBex.Services.UI
{
    /// <summary>
    /// Presents the collapsible right-rail panels and their chevrons.
    /// </summary>
    internal sealed class RightRailAccordionPresentationController
    {
        private readonly FrameworkElement voicePanel;
        private readonly FrameworkElement socialPanel;
        private readonly FrameworkElement roomPanel;
        private readonly TextBlock voiceChevron;
        private readonly TextBlock socialChevron;
        private readonly TextBlock roomChevron;
        private readonly ScrollViewer scrollViewer;
        /// <summary>
        /// Set for the length of a Toggle call, so a re-entrant Toggle arriving during it is
        /// ignored.
        /// </summary>
        private bool updateInProgress;
        private bool startupApplied;

        internal RightRailAccordionPresentationController(
            FrameworkElement voicePanel,
            FrameworkElement socialPanel,
            FrameworkElement roomPanel,
            TextBlock voiceChevron,
            TextBlock socialChevron,
            TextBlock roomChevron,
            ScrollViewer scrollViewer)
        {
            this.voicePanel = voicePanel;
            this.socialPanel = socialPanel;
            this.roomPanel = roomPanel;
            this.voiceChevron = voiceChevron;
            this.socialChevron = socialChevron;
            this.roomChevron = roomChevron;
            this.scrollViewer = scrollViewer;
        }

        internal void ApplyStartupStateOnce()
        {
            if (startupApplied)
                return;

            // The flag is set before the work, so the startup layout runs at most once per
            // instance. Only the voice panel starts open, and the rail scrolls back to its top.
            startupApplied = true;

            SetVisibility(voicePanel, Visibility.Visible);
            SetVisibility(socialPanel, Visibility.Collapsed);
            SetVisibility(roomPanel, Visibility.Collapsed);
            RefreshVisuals();

            if (scrollViewer != null)
                scrollViewer.ScrollToTop();
        }

        internal void Toggle(FrameworkElement target)
        {
            if (target == null || updateInProgress)
                return;

            updateInProgress = true;
            try
            {
                // Any state other than Visible, including Hidden, counts as closed, so toggling
                // opens it.
                bool willOpen = target.Visibility != Visibility.Visible;
                target.Visibility = willOpen ? Visibility.Visible : Visibility.Collapsed;
                RefreshVisuals();

                if (willOpen)
                    BringIntoViewAfterLayout(target);
            }
            finally
            {
                updateInProgress = false;
            }
        }

        /// <summary>
        /// Unlike Toggle, Open is not guarded, has the same effect when repeated, and always
        /// requests the scroll into view.
        /// </summary>
        internal void Open(FrameworkElement target)
        {
            if (target == null)
                return;

            target.Visibility = Visibility.Visible;
            RefreshVisuals();
            BringIntoViewAfterLayout(target);
        }

        internal void RefreshVisuals()
        {
            SetChevron(voiceChevron, voicePanel);
            SetChevron(socialChevron, socialPanel);
            SetChevron(roomChevron, roomPanel);
        }

        private void BringIntoViewAfterLayout(FrameworkElement target)
        {
            if (scrollViewer == null || target == null)
                return;

            // Posted at Background priority, below Render, so BringIntoView runs after the newly
            // visible panel has been measured and arranged.
            scrollViewer.Dispatcher.BeginInvoke(
                new System.Action(() => target.BringIntoView()),
                DispatcherPriority.Background);
        }

        private static void SetVisibility(FrameworkElement element, Visibility visibility)
        {
            if (element != null)
                element.Visibility = visibility;
        }

        /// <summary>
        /// Shows the up chevron for a visible panel and the down chevron for a hidden or missing
        /// one.
        /// </summary>
        private static void SetChevron(TextBlock chevron, FrameworkElement panel)
        {
            if (chevron != null)
                chevron.Text = panel != null && panel.Visibility == Visibility.Visible ? "⌃" : "⌄";
        }
    }
}
