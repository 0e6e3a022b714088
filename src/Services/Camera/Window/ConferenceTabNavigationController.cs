/*
 * Switches the conference workspace tabs by fixed positions and can pre-select a chat partner
 * before showing the chat tab. Each Show method maps to one constant index, so reordering the tabs
 * in the layout changes which tab each method opens.
 */
using System;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Stable navigation facade for the Conference workspace. Call sites select semantic
    /// destinations instead of depending on raw visual-tree indexes.
    /// </summary>
    internal sealed class ConferenceTabNavigationController
    {
        private const int ConferenceTabIndex = 0;
        private const int FriendsTabIndex = 1;
        private const int ChatTabIndex = 2;
        private const int SettingsTabIndex = 3;

        private readonly TabControl workspaceTabs;
        /// <summary>
        /// Optional. When it is null, ShowChatForUser still switches to the chat tab without
        /// choosing a target.
        /// </summary>
        private readonly ComboBox chatTargetComboBox;

        public ConferenceTabNavigationController(TabControl workspaceTabs, ComboBox chatTargetComboBox)
        {
            this.workspaceTabs = workspaceTabs ?? throw new ArgumentNullException("workspaceTabs");
            this.chatTargetComboBox = chatTargetComboBox;
        }

        public int SelectedIndex { get { return workspaceTabs.SelectedIndex; } }

        public void ShowConference()
        {
            SelectTab(ConferenceTabIndex);
        }

        public void ShowFriends()
        {
            SelectTab(FriendsTabIndex);
        }

        public void ShowChat()
        {
            SelectTab(ChatTabIndex);
        }

        public void ShowSettings()
        {
            SelectTab(SettingsTabIndex);
        }

        public bool ShowChatForUser(string username)
        {
            // A null or whitespace-only name returns false without touching the tabs. Otherwise
            // the trimmed name is used, so "  x " becomes "x".
            string friend = (username ?? string.Empty).Trim();
            if (friend.Length == 0)
            {
                return false;
            }

            if (chatTargetComboBox != null)
            {
                chatTargetComboBox.SelectedItem = friend;
                // If the combo box did not accept the string as its selected item, the comparison
                // fails and the name is written into its text instead.
                if (!string.Equals(Convert.ToString(chatTargetComboBox.SelectedItem), friend, StringComparison.OrdinalIgnoreCase))
                {
                    chatTargetComboBox.Text = friend;
                }
            }

            ShowChat();
            return true;
        }

        private void SelectTab(int index)
        {
            // An index past the last tab is ignored, so with only three tabs ShowSettings does
            // nothing.
            if (index < 0 || index >= workspaceTabs.Items.Count)
            {
                return;
            }

            workspaceTabs.SelectedIndex = index;
        }
    }
}
