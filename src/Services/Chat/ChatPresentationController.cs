/*
 * Shows at most one of three cards (empty chat panel, connection overlay, first-room welcome card)
 * by collapsing the others and fading the chosen one in. SetState re-posts itself onto the
 * dispatcher thread when called from elsewhere. It skips work when the requested state already
 * matches what the elements show; otherwise it bumps a version counter, resets all three cards and
 * starts a fade. The fade's Completed handler checks that version and the current state, so a fade
 * overtaken by a later SetState leaves the newer card alone. A state that maps to no card
 * collapses all three.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ObneBex.Services.Chat
{
    // One-owner presentation facade for the chat transcript, connection cards,
    // and first-room welcome card.  Application code may request a state, but
    // this class owns all Visibility/Opacity transitions for those three cards.
    internal sealed class ChatPresentationController
    {
        private readonly Dispatcher dispatcher;
        private readonly FrameworkElement emptyChatPanel;
        private readonly FrameworkElement connectionOverlay;
        private readonly FrameworkElement firstRoomWelcomeCard;
        private readonly Duration fadeInDuration;
        /// <summary>
        /// Last requested state. It is checked together with IsConsistent, so repeating the same
        /// request still repairs a card that other code left half-faded or visible.
        /// </summary>
        private ChatPresentationState state;
        /// <summary>
        /// Incremented once per transition; each Completed closure captures its own value to detect
        /// that it has been superseded.
        /// </summary>
        private int animationVersion;
        /// <summary>
        /// Stored only for callers; nothing in this class reads it when choosing a card.
        /// </summary>
        private bool firstRoomWelcomeRequested;
        internal bool FirstRoomWelcomeRequested { get { return firstRoomWelcomeRequested; } }
        internal void SetFirstRoomWelcomeRequested(bool value) { firstRoomWelcomeRequested = value; }

        internal ChatPresentationController(
            Dispatcher dispatcher,
            FrameworkElement emptyChatPanel,
            FrameworkElement connectionOverlay,
            FrameworkElement firstRoomWelcomeCard,
            Duration fadeInDuration)
        {
            // Only the dispatcher is required: Reset and IsExpected skip null cards, so any of the
            // three may be absent.
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");
            this.dispatcher = dispatcher;
            this.emptyChatPanel = emptyChatPanel;
            this.connectionOverlay = connectionOverlay;
            this.firstRoomWelcomeCard = firstRoomWelcomeCard;
            this.fadeInDuration = fadeInDuration;
        }

        internal void SetState(ChatPresentationState requestedState)
        {
            // Off-thread calls are queued on the UI dispatcher and return at once; once shutdown
            // has begun the request is dropped.
            if (!dispatcher.CheckAccess())
            {
                if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                    dispatcher.BeginInvoke(new Action(() => SetState(requestedState)));
                return;
            }

            FrameworkElement target = GetElement(requestedState);
            if (state == requestedState && IsConsistent(target)) return;

            // Example: SetState(Connection) takes version 1, then SetState(EmptyChat) takes
            // version 2 before the fade ends. A later Completed for version 1 sees 1 != 2 and
            // returns.
            int version = ++animationVersion;
            state = requestedState;

            // Each Reset clears any running Opacity animation. Non-targets are collapsed at
            // opacity 0, and the target keeps its values until set below.
            Reset(emptyChatPanel, target == emptyChatPanel);
            Reset(connectionOverlay, target == connectionOverlay);
            Reset(firstRoomWelcomeCard, target == firstRoomWelcomeCard);

            // States without a card end here with every present card collapsed.
            if (target == null) return;

            target.Visibility = Visibility.Visible;
            // The fade starts from 0 even when the card was already visible, so re-showing an
            // inconsistent card restarts its fade.
            target.Opacity = 0;
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = fadeInDuration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            // FillBehavior.Stop drops the animated value when the fade ends, which would expose
            // the local value 0 set above. This handler writes 1 in its place.
            animation.Completed += delegate
            {
                if (version != animationVersion || state != requestedState || target != GetElement(state)) return;
                // Removing the animation clock first makes the local value of 1 the one that
                // renders.
                target.BeginAnimation(UIElement.OpacityProperty, null);
                target.Opacity = 1;
                target.Visibility = Visibility.Visible;
            };
            target.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        private FrameworkElement GetElement(ChatPresentationState requestedState)
        {
            switch (requestedState)
            {
                case ChatPresentationState.EmptyChat: return emptyChatPanel;
                case ChatPresentationState.Connection: return connectionOverlay;
                case ChatPresentationState.FirstRoomWelcome: return firstRoomWelcomeCard;
                default: return null;
            }
        }

        private bool IsConsistent(FrameworkElement target)
        {
            return IsExpected(emptyChatPanel, target)
                && IsExpected(connectionOverlay, target)
                && IsExpected(firstRoomWelcomeCard, target);
        }

        /// <summary>
        /// The target must be Visible and above 0.99 opacity; other cards must be Collapsed and
        /// below 0.01. A missing card always counts as matching.
        /// </summary>
        private static bool IsExpected(FrameworkElement element, FrameworkElement target)
        {
            if (element == null) return true;
            if (element == target) return element.Visibility == Visibility.Visible && element.Opacity > 0.99;
            return element.Visibility == Visibility.Collapsed && element.Opacity < 0.01;
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the Opacity animation. The target's Visibility
        /// and Opacity are left for SetState to set.
        /// </summary>
        private static void Reset(FrameworkElement element, bool isTarget)
        {
            if (element == null) return;
            element.BeginAnimation(UIElement.OpacityProperty, null);
            if (!isTarget)
            {
                element.Opacity = 0;
                element.Visibility = Visibility.Collapsed;
            }
        }
    }
}
