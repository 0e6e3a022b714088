/*
 * Updates the conference window's non-video controls: private-call room and status text, the
 * friends list and chat target combo box, the incoming invitation banner, the participant hint,
 * and the selected workspace tab. Every control is optional, and each method skips the ones that
 * are null. RefreshFriendsAndChatTargets rebuilds both lists from a single friends list and tries
 * to keep the chat target that was selected before.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns non-video workspace presentation: private/public call chrome, friend lists, chat targets, and invitation banners.
    /// </summary>
    internal sealed class ConferenceWorkspacePresentationController
    {
        private readonly TabControl workspaceTabs;
        private readonly ListBox friendsList;
        private readonly ComboBox chatTargetComboBox;
        private readonly Border incomingBanner;
        private readonly TextBlock incomingText;
        private readonly TextBlock participantHintText;
        private readonly TextBlock roomText;
        private readonly TextBlock statusText;

        public ConferenceWorkspacePresentationController(TabControl workspaceTabs,
            ListBox friendsList,
            ComboBox chatTargetComboBox,
            Border incomingBanner,
            TextBlock incomingText,
            TextBlock participantHintText,
            TextBlock roomText,
            TextBlock statusText)
        {
            this.workspaceTabs = workspaceTabs;
            this.friendsList = friendsList;
            this.chatTargetComboBox = chatTargetComboBox;
            this.incomingBanner = incomingBanner;
            this.incomingText = incomingText;
            this.participantHintText = participantHintText;
            this.roomText = roomText;
            this.statusText = statusText;
        }

        public void ConfigurePrivateCall(string targetUser)
        {
            // Trimmed, so a target of " user1 " gives the status "Ready to call user1".
            string safeTarget = string.IsNullOrWhiteSpace(targetUser) ? string.Empty : targetUser.Trim();
            if (roomText != null) roomText.Text = "PRIVATE CALL • SECURE SESSION";
            // The hint is replaced here; a later status refresh with its own hint text overwrites
            // it.
            SetParticipantHint("One-on-one by default. Invite friends or room members as needed.\nPrivate calls support up to 10 camera and voice participants.");
            if (statusText != null)
                statusText.Text = string.IsNullOrWhiteSpace(safeTarget) ? "Private call ready" : "Ready to call " + safeTarget;
        }

        public void RefreshFriendsAndChatTargets(IList<string> friends)
        {
            // Read before Items.Clear because clearing the items drops SelectedItem.
            string previousTarget = chatTargetComboBox == null ? string.Empty : Convert.ToString(chatTargetComboBox.SelectedItem);
            friendsList?.Items.Clear();

            if (chatTargetComboBox != null)
            {
                chatTargetComboBox.Items.Clear();
                // "Room" is always the first chat target, ahead of any friend.
                chatTargetComboBox.Items.Add("Room");
            }

            // Duplicates are removed ignoring case and the first trimmed spelling is kept, so
            // "UserA" and "usera" give one entry in both lists.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (friends != null)
            {
                for (int i = 0; i < friends.Count; i++)
                {
                    string friend = friends[i];
                    if (string.IsNullOrWhiteSpace(friend)) continue;
                    friend = friend.Trim();
                    if (!seen.Add(friend)) continue;
                    friendsList?.Items.Add(friend);
                    chatTargetComboBox?.Items.Add(friend);
                }
            }

            // The placeholder is added only to the friends list; with no friends the combo box
            // holds just "Room".
            if (friendsList != null && friendsList.Items.Count == 0)
                friendsList.Items.Add("No friends available");

            if (chatTargetComboBox != null)
            {
                // Items.Contains compares strings exactly, so a previous target "UserA" now listed
                // only as "usera" falls back to index 0.
                if (!string.IsNullOrWhiteSpace(previousTarget) && chatTargetComboBox.Items.Contains(previousTarget))
                {
                    chatTargetComboBox.SelectedItem = previousTarget;
                }
                else if (chatTargetComboBox.Items.Count > 0)
                {
                    // Index 0 is always "Room" here, since it is added before any friend.
                    chatTargetComboBox.SelectedIndex = 0;
                }
            }
        }

        public void ShowIncomingInvite(string fromUser)
        {
            // Without a banner the text is not updated either, even if the text block exists.
            if (incomingBanner == null) return;
            incomingBanner.Visibility = Visibility.Visible;
            if (incomingText != null)
            {
                incomingText.Text = string.IsNullOrWhiteSpace(fromUser)
                    ? "Incoming conference invitation"
                    : "Incoming conference invitation from " + fromUser.Trim();
            }
        }

        public void HideIncomingInvite()
        {
            if (incomingBanner != null) incomingBanner.Visibility = Visibility.Collapsed;
        }

        public void SetParticipantHint(string value)
        {
            if (participantHintText != null) participantHintText.Text = value ?? string.Empty;
        }

        public void SelectConferenceWorkspace()
        {
            // Index 0 is taken as the conference tab; the count guard skips tab controls with no
            // tabs.
            if (workspaceTabs != null && workspaceTabs.Items.Count > 0)
                workspaceTabs.SelectedIndex = 0;
        }

        public void SelectInvitesWorkspace()
        {
            // Index 1 is taken as the invites tab and is selected only when at least two tabs
            // exist.
            if (workspaceTabs != null && workspaceTabs.Items.Count > 1)
                workspaceTabs.SelectedIndex = 1;
        }
    }
}
