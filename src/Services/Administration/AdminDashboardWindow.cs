using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex.Services.Administration
{
    /// <summary>
    /// The admin dashboard that AdminModerationCoordinator opens and drives. It is the designer
    /// window with its list, buttons and tabs joined to the coordinator: each action calls the
    /// matching On* delegate, and the coordinator does every check and sends the command. The
    /// Users tab uses the designer's own list and tools; the other tabs are hosted in BodyContent.
    /// </summary>
    internal sealed class AdminDashboardWindow : AdminDashboardDesignerWindow
    {
        public Action<string> OnKickUser;
        public Action<string> OnBanUser;
        public Action<string> OnUnbanUser;
        public Action<string> OnBlacklistUser;
        public Action<string> OnUnblacklistUser;
        public Action<string> OnMuteUser;
        public Action<string> OnUnmuteUser;
        public Action<string, string> OnRoleUser;
        public Action<string> OnAnnouncement;
        public Action OnClearChat;
        public Action OnLockRoom;
        public Action OnUnlockRoom;
        public Action OnRefresh;

        private readonly List<string> roomUsers = new List<string>();
        private readonly Dictionary<string, string> roleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> banList = new List<string>();
        private readonly List<string> blackList = new List<string>();
        private readonly HashSet<string> pendingActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly ListBox banListBox = new ListBox { MinHeight = 200 };
        private readonly Button unbanButton = new Button { Content = "Unban", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
        private readonly Button unblacklistButton = new Button { Content = "Remove From Blacklist", Padding = new Thickness(8, 4, 8, 4) };
        private readonly Button announceButton = new Button { Content = "Announcement...", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        private readonly Button clearChatButton = new Button { Content = "Clear Chat", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        private readonly Button lockRoomButton = new Button { Content = "Lock Room", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        private readonly Button unlockRoomButton = new Button { Content = "Unlock Room", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock roomLockText = new TextBlock { Text = "Room lock state: unknown", Margin = new Thickness(0, 6, 0, 0) };
        private readonly ListBox logListBox = new ListBox { MinHeight = 200 };
        private readonly TextBlock pendingText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly FrameworkElement banListPanel;
        private readonly FrameworkElement roomsPanel;

        public AdminDashboardWindow()
        {
            banListPanel = BuildBanListPanel();
            roomsPanel = BuildRoomsPanel();

            KickSelectedButton.Click += delegate { Raise(OnKickUser, SelectedUser()); };
            BanSelectedButton.Click += delegate { Raise(OnBanUser, SelectedUser()); };
            MuteSelectedButton.Click += delegate { Raise(OnMuteUser, SelectedUser()); };
            ChangeRoleButton.Click += delegate { RequestRoleChange(); };
            RefreshAdminButton.Click += delegate { Raise(OnRefresh); };
            AdminSearchTextBox.TextChanged += delegate { RenderUsers(); RenderBanList(); };

            ContextMenu userMenu = new ContextMenu();
            userMenu.Items.Add(CreateMenuItem("Kick", delegate { Raise(OnKickUser, SelectedUser()); }));
            userMenu.Items.Add(CreateMenuItem("Ban", delegate { Raise(OnBanUser, SelectedUser()); }));
            userMenu.Items.Add(CreateMenuItem("Blacklist", delegate { Raise(OnBlacklistUser, SelectedUser()); }));
            userMenu.Items.Add(CreateMenuItem("Mute", delegate { Raise(OnMuteUser, SelectedUser()); }));
            userMenu.Items.Add(CreateMenuItem("Unmute", delegate { Raise(OnUnmuteUser, SelectedUser()); }));
            userMenu.Items.Add(CreateMenuItem("Change Role...", delegate { RequestRoleChange(); }));
            AdminUsersListView.ContextMenu = userMenu;

            UsersTabButton.Click += delegate { BodyContent = null; };
            BanListTabButton.Click += delegate { BodyContent = banListPanel; };
            RoomsTabButton.Click += delegate { BodyContent = roomsPanel; };
            LogsTabButton.Click += delegate { BodyContent = logListBox; };
            SystemTabButton.Click += delegate { RenderPending(); BodyContent = pendingText; };

            AdminStatusText.Text = "Select a user, then choose an action. Every action waits for server confirmation.";
        }

        /// <summary>
        /// Copies the coordinator's data, so later changes to its collections never reach the
        /// view until the next SetData.
        /// </summary>
        public void SetData(IEnumerable<string> users, IDictionary<string, string> roles, IEnumerable<string> bans, IEnumerable<string> blacklist)
        {
            roomUsers.Clear();
            if (users != null) roomUsers.AddRange(users);
            roleMap.Clear();
            if (roles != null)
            {
                foreach (KeyValuePair<string, string> entry in roles)
                    roleMap[entry.Key] = entry.Value;
            }
            banList.Clear();
            if (bans != null) banList.AddRange(bans);
            blackList.Clear();
            if (blacklist != null) blackList.AddRange(blacklist);

            RenderUsers();
            RenderBanList();
        }

        public void SetModerationActionPending(string action, bool isPending, string status)
        {
            string name = (action ?? string.Empty).Trim().ToUpperInvariant();
            if (name.Length > 0)
            {
                if (isPending) pendingActions.Add(name);
                else pendingActions.Remove(name);
            }

            ApplyPendingState();
            ShowStatus(status);
        }

        public void ClearModerationPendingState(string status)
        {
            pendingActions.Clear();
            ApplyPendingState();
            ShowStatus(status);
        }

        public void SetRoomLockState(bool isLocked, string status)
        {
            roomLockText.Text = isLocked ? "Room lock state: locked" : "Room lock state: unlocked";
            ShowStatus(status);
        }

        private FrameworkElement BuildBanListPanel()
        {
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(unbanButton);
            buttons.Children.Add(unblacklistButton);
            unbanButton.Click += delegate { Raise(OnUnbanUser, SelectedListEntry(banList)); };
            unblacklistButton.Click += delegate { Raise(OnUnblacklistUser, SelectedListEntry(blackList)); };

            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(banListBox);
            return panel;
        }

        private FrameworkElement BuildRoomsPanel()
        {
            StackPanel panel = new StackPanel { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
            announceButton.Click += delegate
            {
                string message = Interaction.InputBox("Announcement for the current room:", "Admin Announcement", string.Empty);
                if (!string.IsNullOrWhiteSpace(message))
                    Raise(OnAnnouncement, message);
            };
            clearChatButton.Click += delegate { Raise(OnClearChat); };
            lockRoomButton.Click += delegate { Raise(OnLockRoom); };
            unlockRoomButton.Click += delegate { Raise(OnUnlockRoom); };
            panel.Children.Add(announceButton);
            panel.Children.Add(clearChatButton);
            panel.Children.Add(lockRoomButton);
            panel.Children.Add(unlockRoomButton);
            panel.Children.Add(roomLockText);
            return panel;
        }

        private static MenuItem CreateMenuItem(string header, RoutedEventHandler click)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }

        private void RequestRoleChange()
        {
            string user = SelectedUser();
            if (user == null)
            {
                ShowStatus("Select a user first.");
                return;
            }

            string currentRole;
            roleMap.TryGetValue(user, out currentRole);
            string role = Interaction.InputBox("New role for " + user + ":", "Change Role", currentRole ?? string.Empty);
            if (string.IsNullOrWhiteSpace(role))
                return;

            Action<string, string> handler = OnRoleUser;
            if (handler != null)
                handler(user, role.Trim());
        }

        private void Raise(Action<string> handler, string user)
        {
            if (user == null)
            {
                ShowStatus("Select a user first.");
                return;
            }

            if (handler != null)
                handler(user);
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        private string SelectedUser()
        {
            ListViewItem item = AdminUsersListView.SelectedItem as ListViewItem;
            return item == null ? null : item.Tag as string;
        }

        private string SelectedListEntry(List<string> source)
        {
            ListBoxItem item = banListBox.SelectedItem as ListBoxItem;
            string user = item == null ? null : item.Tag as string;
            if (user == null || !source.Contains(user))
            {
                ShowStatus("Select a matching entry first.");
                return null;
            }

            return user;
        }

        private bool MatchesSearch(string user)
        {
            string filter = (AdminSearchTextBox.Text ?? string.Empty).Trim();
            return filter.Length == 0 || (user ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RenderUsers()
        {
            string selected = SelectedUser();
            AdminUsersListView.Items.Clear();
            foreach (string user in roomUsers)
            {
                if (!MatchesSearch(user))
                    continue;

                string role;
                roleMap.TryGetValue(user, out role);
                ListViewItem item = new ListViewItem
                {
                    Content = string.IsNullOrWhiteSpace(role) ? user : user + "  [" + role + "]",
                    Tag = user
                };
                AdminUsersListView.Items.Add(item);
                if (string.Equals(user, selected, StringComparison.OrdinalIgnoreCase))
                    item.IsSelected = true;
            }
        }

        private void RenderBanList()
        {
            banListBox.Items.Clear();
            foreach (string user in banList)
            {
                if (MatchesSearch(user))
                    banListBox.Items.Add(new ListBoxItem { Content = user + "  (banned)", Tag = user });
            }
            foreach (string user in blackList)
            {
                if (MatchesSearch(user))
                    banListBox.Items.Add(new ListBoxItem { Content = user + "  (blacklisted)", Tag = user });
            }
        }

        /// <summary>
        /// A button stays disabled while its command waits for the server.
        /// </summary>
        private void ApplyPendingState()
        {
            KickSelectedButton.IsEnabled = !pendingActions.Contains("KICK");
            BanSelectedButton.IsEnabled = !pendingActions.Contains("BAN");
            MuteSelectedButton.IsEnabled = !pendingActions.Contains("MUTE");
            ChangeRoleButton.IsEnabled = !pendingActions.Contains("ROLE");
            unbanButton.IsEnabled = !pendingActions.Contains("UNBAN");
            unblacklistButton.IsEnabled = !pendingActions.Contains("UNBLACKLIST");
            announceButton.IsEnabled = !pendingActions.Contains("ANNOUNCE");
            clearChatButton.IsEnabled = !pendingActions.Contains("CLEARCHAT");
            lockRoomButton.IsEnabled = !pendingActions.Contains("LOCKROOM");
            unlockRoomButton.IsEnabled = !pendingActions.Contains("UNLOCKROOM");
            RenderPending();
        }

        private void RenderPending()
        {
            pendingText.Text = pendingActions.Count == 0
                ? "No moderation action is waiting for the server."
                : "Waiting for server confirmation: " + string.Join(", ", pendingActions);
        }

        private void ShowStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return;

            AdminStatusText.Text = status;
            logListBox.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + status);
            logListBox.ScrollIntoView(logListBox.Items[logListBox.Items.Count - 1]);
        }
    }
}
