/*
 * Turns button clicks, a double click on a selected friend and Enter in the add-friend box into
 * request events with no payload, each raised with this window as sender and EventArgs.Empty. The
 * owner reads what it needs, such as NewFriendName or the list selection, from the window. It
 * drives the window back through ShowSection, the username and avatar setters and two status
 * setters, which share one colouring rule.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneBex.Windows.DesignerEditable
{
    /// <summary>
    /// The sections of the friends window, in tab order.
    /// </summary>
    public enum FriendsListSection
    {
        Friends,
        Pending,
        AddFriend,
        Blocked
    }

    /// <summary>
    /// The friends window. It only raises a request event for each button; the owner sends the
    /// FRIEND| commands and fills the three lists it exposes.
    /// </summary>
    public partial class FriendsListDesignerWindow : Window
    {
        /// <summary>
        /// None of these events carries data, so a handler must read NewFriendName or a list
        /// selection from the sender. An event with no subscriber is skipped by Raise.
        /// </summary>
        public event EventHandler AddFriendRequested;
        public event EventHandler RefreshRequested;
        public event EventHandler MessageRequested;
        public event EventHandler InviteRequested;
        public event EventHandler RemoveRequested;
        public event EventHandler AcceptRequestRequested;
        public event EventHandler DeclineRequestRequested;
        public event EventHandler UnblockRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler NotificationsRequested;
        public event EventHandler LogoutRequested;

        public FriendsListDesignerWindow()
        {
            InitializeComponent();

            // Each lambda reads the event field at click time, not here, so handlers added after
            // construction still get clicks.
            AddFriendButton.Click += (s, e) => Raise(AddFriendRequested);
            RefreshButton.Click += (s, e) => Raise(RefreshRequested);
            MessageFriendButton.Click += (s, e) => Raise(MessageRequested);
            InviteFriendButton.Click += (s, e) => Raise(InviteRequested);
            RemoveFriendButton.Click += (s, e) => Raise(RemoveRequested);
            AcceptRequestButton.Click += (s, e) => Raise(AcceptRequestRequested);
            DeclineRequestButton.Click += (s, e) => Raise(DeclineRequestRequested);
            UnblockButton.Click += (s, e) => Raise(UnblockRequested);
            SettingsButton.Click += (s, e) => Raise(SettingsRequested);
            NotificationsButton.Click += (s, e) => Raise(NotificationsRequested);
            LogoutButton.Click += (s, e) => Raise(LogoutRequested);
            // A double click on a friend opens the private chat, like the MESSAGE button.
            FriendsListBox.MouseDoubleClick += (s, e) =>
            {
                // A double click with nothing selected raises nothing. The MESSAGE button raises
                // MessageRequested even with no selection, so handlers must check the selection
                // themselves.
                if (FriendsListBox.SelectedItem != null)
                    Raise(MessageRequested);
            };
            AddFriendTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Handled is set so the Enter key is not processed further along its route
                    // once the add request is raised.
                    e.Handled = true;
                    Raise(AddFriendRequested);
                }
            };
        }

        /// <summary>
        /// The name typed in the add-friend box, trimmed.
        /// </summary>
        public string NewFriendName
        {
            // A null Text reads as empty, so this never returns null: "  bob " gives "bob" and a
            // blank box gives "".
            get { return (AddFriendTextBox.Text ?? string.Empty).Trim(); }
        }

        public void ShowSection(FriendsListSection section)
        {
            // Only the AddFriend case moves keyboard focus, to the name box, so the user can type
            // at once.
            switch (section)
            {
                case FriendsListSection.Pending:
                    SectionTabControl.SelectedItem = PendingTab;
                    break;
                case FriendsListSection.AddFriend:
                    SectionTabControl.SelectedItem = AddFriendTab;
                    AddFriendTextBox.Focus();
                    break;
                case FriendsListSection.Blocked:
                    SectionTabControl.SelectedItem = BlockedTab;
                    break;
                // Friends and any value outside the enum, such as (FriendsListSection)9, select
                // the Friends tab.
                default:
                    SectionTabControl.SelectedItem = FriendsTab;
                    break;
            }
        }

        public void SetCurrentUsername(string username)
        {
            CurrentUsernameText.Text = username ?? string.Empty;
        }

        public void SetCurrentAvatarImage(ImageSource image)
        {
            CurrentAvatarImage.Source = image;
        }

        public void SetGeneralActionStatus(string message, bool isWorking, bool isError)
        {
            ApplyStatus(GeneralActionStatusText, message, isWorking, isError);
        }

        /// <summary>
        /// While a request is being sent the add button is disabled, so one request is sent per
        /// click.
        /// </summary>
        public void SetAddFriendStatus(string message, bool isWorking, bool isError)
        {
            ApplyStatus(AddFriendStatusText, message, isWorking, isError);
            // Passing isWorking false re-enables the button, also after a failed request.
            AddFriendButton.IsEnabled = !isWorking;
        }

        private static void ApplyStatus(TextBlock target, string message, bool isWorking, bool isError)
        {
            target.Text = message ?? string.Empty;
            // An error wins over working: with isError true the text is red whatever isWorking is.
            // Otherwise working is cyan and idle is green. Each call makes a new brush.
            target.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xFF, 0x6B, 0x6B)
                : isWorking
                    ? Color.FromRgb(0x00, 0xDC, 0xFF)
                    : Color.FromRgb(0x00, 0xDC, 0x5A));
        }

        private void Raise(EventHandler handler)
        {
            // A null handler means no subscriber, and the click is then ignored.
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
