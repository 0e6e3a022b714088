/*
 * Writes unread private message and pending friend request counts into a fixed set of WPF badges,
 * count labels and a social menu button supplied at construction. Present clamps negative counts
 * to zero and builds one attention summary, which it reuses for badge tooltips, accessibility
 * names and the button tooltip. Counts above 99 display as "99+". Any element passed as null is
 * skipped. Present sets WPF properties directly, so it has to run on the thread that owns those
 * elements.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Notifications
{
    // Applies one notification snapshot to the cached badge and count surfaces in one place.
    internal sealed class SocialNotificationPresentationController
    {
        /// <summary>
        /// Stores the elements as given; any of them may be null.
        /// </summary>
        internal SocialNotificationPresentationController(
            Border headerBadge,
            TextBlock headerBadgeText,
            Border privateChatBadge,
            TextBlock privateChatBadgeText,
            Border socialBadge,
            TextBlock socialBadgeText,
            TextBlock privateMessageCountText,
            TextBlock pendingRequestCountText,
            TextBlock privateMessageOverflowCountText,
            TextBlock pendingRequestOverflowCountText,
            Button socialMenuButton)
        {
            this.headerBadge = headerBadge;
            this.headerBadgeText = headerBadgeText;
            this.privateChatBadge = privateChatBadge;
            this.privateChatBadgeText = privateChatBadgeText;
            this.socialBadge = socialBadge;
            this.socialBadgeText = socialBadgeText;
            this.privateMessageCountText = privateMessageCountText;
            this.pendingRequestCountText = pendingRequestCountText;
            this.privateMessageOverflowCountText = privateMessageOverflowCountText;
            this.pendingRequestOverflowCountText = pendingRequestOverflowCountText;
            this.socialMenuButton = socialMenuButton;
        }

        internal void Present(SocialNotificationPresentationSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            // Negative counts are clamped before summing; for example, inputs -2 and 3 give a
            // total of 3.
            int privateMessages = Math.Max(0, snapshot.UnreadPrivateMessages);
            int requests = Math.Max(0, snapshot.PendingFriendRequests);
            int total = privateMessages + requests;
            bool hasAttention = total > 0;
            // Built even when both counts are zero, but only shown when hasAttention is true.
            string attentionSummary = BuildAttentionSummary(privateMessages, requests);

            // The header and social badges show the combined total, while the private chat badge
            // shows only private messages.
            PresentBadge(headerBadge, headerBadgeText, total, hasAttention ? attentionSummary : "No unread notifications");
            PresentBadge(
                privateChatBadge,
                privateChatBadgeText,
                privateMessages,
                privateMessages == 1 ? "1 unread private message" : privateMessages + " unread private messages");
            PresentBadge(socialBadge, socialBadgeText, total, hasAttention ? attentionSummary : "No unread social activity");

            // Main and overflow labels receive the same counts; only the private message labels
            // are recolored.
            PresentCount(privateMessageCountText, privateMessages, true);
            PresentCount(privateMessageOverflowCountText, privateMessages, true);
            PresentCount(pendingRequestCountText, requests, false);
            PresentCount(pendingRequestOverflowCountText, requests, false);

            if (socialMenuButton != null)
            {
                // Enabled state depends only on SocialActionsAvailable, never on the counts.
                socialMenuButton.IsEnabled = snapshot.SocialActionsAvailable;
                socialMenuButton.ToolTip = hasAttention
                    ? attentionSummary
                    : "Friends, private messages, requests, blocked users, and invitations";
                // The accessible name gains the summary only when something needs attention.
                AutomationProperties.SetName(
                    socialMenuButton,
                    hasAttention ? "Social menu, " + attentionSummary : "Social menu");
            }
        }

        private static void PresentBadge(Border badge, TextBlock text, int count, string tooltip)
        {
            if (badge != null)
            {
                // The badge is collapsed at zero; its tooltip and automation name always carry the
                // same text.
                badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
                badge.ToolTip = tooltip;
                AutomationProperties.SetName(badge, tooltip);
            }

            if (text != null)
            {
                text.Text = FormatCount(count);
            }
        }

        private static void PresentCount(TextBlock text, int count, bool privateMessageColor)
        {
            if (text == null)
            {
                return;
            }

            text.Text = FormatCount(count);
            if (privateMessageColor)
            {
                // A new brush is made on each call: pink when unread messages exist, grey-blue at
                // zero, both passed through RczSkinManager.AdaptColor.
                text.Foreground = new SolidColorBrush(count > 0
                    ? RczSkinManager.AdaptColor(Color.FromRgb(255, 111, 157))
                    : RczSkinManager.AdaptColor(Color.FromRgb(112, 132, 145)));
            }
        }

        /// <summary>
        /// For example, 5 gives "5", 100 gives "99+", and -3 gives "0" through Math.Max.
        /// </summary>
        private static string FormatCount(int count)
        {
            if (count <= 99)
            {
                return Math.Max(0, count).ToString();
            }

            return "99+";
        }

        /// <summary>
        /// Each part is pluralized separately and the nonzero parts are joined with "; ". For
        /// example, (2, 1) gives "2 unread private messages; 1 pending friend request".
        /// </summary>
        private static string BuildAttentionSummary(int privateCount, int requestCount)
        {
            string privatePart = privateCount == 1
                ? "1 unread private message"
                : privateCount + " unread private messages";
            string requestPart = requestCount == 1
                ? "1 pending friend request"
                : requestCount + " pending friend requests";

            if (privateCount > 0 && requestCount > 0)
            {
                return privatePart + "; " + requestPart;
            }

            if (privateCount > 0)
            {
                return privatePart;
            }

            if (requestCount > 0)
            {
                return requestPart;
            }

            return "No unread social activity";
        }

        private readonly Border headerBadge;
        private readonly TextBlock headerBadgeText;
        private readonly Border privateChatBadge;
        private readonly TextBlock privateChatBadgeText;
        private readonly Border socialBadge;
        private readonly TextBlock socialBadgeText;
        private readonly TextBlock privateMessageCountText;
        private readonly TextBlock pendingRequestCountText;
        private readonly TextBlock privateMessageOverflowCountText;
        private readonly TextBlock pendingRequestOverflowCountText;
        private readonly Button socialMenuButton;
    }
}
