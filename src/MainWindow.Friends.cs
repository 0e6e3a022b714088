/*
 * Runs the friends feature of the main window: it opens or reuses one friends window, turns its
 * buttons into server friend commands, parses the server's friend-list reply and shows presence
 * and request alerts. A button press in the window goes through SendFriendCommand, which checks
 * the request, updates a status line and sends a FRIEND packet. The reply is handled by
 * HandleFriendListPacket, which rebuilds the shared friendNames, onlineFriends,
 * pendingFriendRequests and blockedUserNames collections and redraws every view that depends on
 * them. The friendsWindow and list-box fields exist only while the window is open. Status and
 * packet handlers move themselves onto the UI thread before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ObneBex.Services.Social;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Shows an add-friend status in the friends window from any thread. Off the UI thread it
        /// re-queues itself with BeginInvoke, which is asynchronous, so the caller returns before
        /// the text changes. If no window is open or it has not loaded yet, the message is dropped.
        /// </summary>
        private void SetAddFriendActionStatus(string message, bool isWorking, bool isError)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string, bool, bool>(SetAddFriendActionStatus), message, isWorking, isError);
                return;
            }

            // Reads the property once so the null check, the IsLoaded check and the call all use
            // the same window instance.
            FriendsListDesignerWindow window = ActiveFriendsDesignerWindow;
            if (window != null && window.IsLoaded)
                window.SetAddFriendStatus(message, isWorking, isError);
        }

        /// <summary>
        /// Opens the friends window at the given section, or brings the existing one forward, and
        /// then asks the server for fresh lists. Any exception is caught here and reported as a
        /// system message and a log entry, so the async void menu handlers that await this never
        /// see it.
        /// </summary>
        private async Task ShowFriendsWindow(FriendsListSection initialSection = FriendsListSection.Friends)
        {
            try
            {
                // Both an active connection and a packet writer are needed, because the method
                // ends by sending a LIST command.
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("Connect and login before opening your friends list.");
                    return;
                }

                // Reuse path. The user is now looking at friends, so request flashing and the
                // request toast are cleared first. If the old window cannot be restored, its
                // reference is dropped and a new window is built below.
                if (friendsWindow != null)
                {
                    StopFriendRequestAttention();
                    CloseFriendRequestToast();

                    if (TryRestoreAndActivateOwnedWindow(friendsWindow, "Friends List"))
                    {
                        // The field holds a plain Window, so switching sections is done only when
                        // it really is the designer window.
                        FriendsListDesignerWindow existingWindow = friendsWindow as FriendsListDesignerWindow;
                        if (existingWindow != null)
                            existingWindow.ShowSection(initialSection);

                        // Even a reused window gets a LIST refresh, so its contents match the
                        // server rather than the last reply.
                        await RequestFriendListRefresh();
                        return;
                    }

                    friendsWindow = null;
                }

                FriendsListDesignerWindow window = new FriendsListDesignerWindow();
                // The field is set before the handlers are attached, because the Closed handler
                // compares against it to decide whether to clear the shared fields.
                friendsWindow = window;
                window.Owner = this;
                window.SetCurrentUsername(username);
                window.SetCurrentAvatarImage(ResolveProfileAvatarForUi(username));
                // These fields point into the new window's controls. Other members, such as
                // RefreshFriendsWindowLists and the text-box clear in CompleteFriendActionStatus,
                // go through them, and they are reset to null when this window closes.
                friendsListBox = window.FriendsListBox;
                friendRequestsListBox = window.FriendRequestsListBox;
                blockedUsersListBox = window.BlockedUsersListBox;
                addFriendTextBox = window.AddFriendTextBox;

                // Each handler captures the local window rather than the field, so it always
                // updates the window that raised the event. A blank name is rejected here without
                // a server round trip. SendFriendCommand then replaces the "checking" text with
                // its own working message.
                window.AddFriendRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string targetUsername = window.NewFriendName;
                    if (string.IsNullOrWhiteSpace(targetUsername))
                    {
                        window.SetAddFriendStatus("Enter a username before sending a request.", false, true);
                        return;
                    }

                    window.SetAddFriendStatus("Checking whether " + targetUsername + " is available...", true, false);
                    await SendFriendCommand("REQUEST", targetUsername);
                };

                window.RefreshRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    window.SetGeneralActionStatus("Refreshing friends data...", true, false);
                    await RequestFriendListRefresh();
                };

                // Not async: opening a private chat is local and sends no FRIEND packet.
                window.MessageRequested += (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedFriend = GetSelectedFriendName();
                    if (string.IsNullOrWhiteSpace(selectedFriend))
                    {
                        window.SetGeneralActionStatus("Select a friend before opening a private chat.", false, true);
                        return;
                    }

                    window.SetGeneralActionStatus("Opening private chat with " + selectedFriend + "...", true, false);
                    OpenPrivateMessageWindow(selectedFriend, true);
                };

                // Invites go through SendPrivateRoomInvite instead of SendFriendCommand, so the
                // friends action coordinator does not track them.
                window.InviteRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedFriend = GetSelectedFriendName();
                    if (string.IsNullOrWhiteSpace(selectedFriend))
                    {
                        window.SetGeneralActionStatus("Select a friend before sending an invite.", false, true);
                        return;
                    }

                    window.SetGeneralActionStatus("Sending invite to " + selectedFriend + "...", true, false);
                    await SendPrivateRoomInvite(selectedFriend);
                };

                // No status is set here; SendFriendCommand shows "Removing <name>..." once its
                // duplicate and busy checks pass.
                window.RemoveRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedFriend = GetSelectedFriendName();
                    if (string.IsNullOrWhiteSpace(selectedFriend))
                    {
                        window.SetGeneralActionStatus("Select a friend before removing one.", false, true);
                        return;
                    }

                    await SendFriendCommand("REMOVE", selectedFriend);
                };

                // Accept and decline take the name from the pending-requests list, not from the
                // friends list.
                window.AcceptRequestRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedRequest = GetSelectedFriendRequestName();
                    if (string.IsNullOrWhiteSpace(selectedRequest))
                    {
                        window.SetGeneralActionStatus("Select a pending request first.", false, true);
                        return;
                    }

                    await SendFriendCommand("ACCEPT", selectedRequest);
                };

                window.DeclineRequestRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedRequest = GetSelectedFriendRequestName();
                    if (string.IsNullOrWhiteSpace(selectedRequest))
                    {
                        window.SetGeneralActionStatus("Select a pending request first.", false, true);
                        return;
                    }

                    await SendFriendCommand("DECLINE", selectedRequest);
                };

                window.UnblockRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    string selectedBlockedUser = GetSelectedBlockedUserName();
                    if (string.IsNullOrWhiteSpace(selectedBlockedUser))
                    {
                        window.SetGeneralActionStatus("Select a blocked user first.", false, true);
                        return;
                    }

                    // This text is shown briefly and is then overwritten by SendFriendCommand's
                    // own working message for UNBLOCK.
                    window.SetGeneralActionStatus("Unblocking " + selectedBlockedUser + "...", true, false);
                    await SendFriendCommand("UNBLOCK", selectedBlockedUser);
                };

                window.SettingsRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    await ShowAccountOptionsWindow();
                };

                // Flips the flag that ShowFriendActivityToast checks, so sign-in and sign-off
                // toasts stop or resume starting with the next friend-list packet.
                window.NotificationsRequested += (sender, args) =>
                {
                    PlayButtonClickSound();
                    friendActivityNotificationsEnabled = !friendActivityNotificationsEnabled;
                    string message = "Friend notifications " + (friendActivityNotificationsEnabled ? "enabled." : "disabled.");
                    AddSystemMessage(message);
                    window.SetGeneralActionStatus(message, false, false);
                };

                // The window is closed before signing out, so its Closed handler clears the shared
                // list fields first.
                window.LogoutRequested += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    window.Close();
                    await SignOutAccountAsync();
                };

                // A Closed event from a window that has already been replaced must not wipe the
                // newer window's references, hence the identity check.
                window.Closed += (sender, args) =>
                {
                    if (friendsWindow == window)
                    {
                        friendsWindow = null;
                        friendsListBox = null;
                        friendRequestsListBox = null;
                        blockedUsersListBox = null;
                        addFriendTextBox = null;
                    }
                };

                // Clears attention, then fills the lists from the cached collections, so the
                // window shows the last known data while the LIST request is still pending.
                StopFriendRequestAttention();
                CloseFriendRequestToast();
                RefreshFriendsWindowLists();
                window.Show();
                // The section is chosen after Show so that it is applied to a displayed window.
                window.ShowSection(initialSection);
                await RequestFriendListRefresh();
            }
            catch (Exception ex)
            {
                // Covers any failure in building the window or wiring its events, as well as a
                // failed initial refresh.
                PlayErrorSound();
                AddSystemMessage("Friends window failed: " + ex.Message);
                AppLogger.Error("ShowFriendsWindow failed.", ex);
            }
        }

        /// <summary>
        /// Toggles the social popup open or closed; nothing happens if the popup element is
        /// missing.
        /// </summary>
        private void SocialMenuButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            if (SocialMenuPopup != null)
                SocialMenuPopup.IsOpen = !SocialMenuPopup.IsOpen;
        }

        /// <summary>
        /// Each social menu entry closes the menu and then opens the friends window at its own
        /// section.
        /// </summary>
        private async void SocialOpenFriends_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            await ShowFriendsWindow(FriendsListSection.Friends);
        }

        private async void SocialPendingRequests_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            await ShowFriendsWindow(FriendsListSection.Pending);
        }

        private async void SocialAddFriend_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            await ShowFriendsWindow(FriendsListSection.AddFriend);
        }

        private async void SocialBlockedUsers_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            await ShowFriendsWindow(FriendsListSection.Blocked);
        }

        /// <summary>
        /// The hint is added only after ShowFriendsWindow returns, that is, after its initial
        /// refresh has been sent or it has failed.
        /// </summary>
        private async void SocialInviteFriends_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            await ShowFriendsWindow(FriendsListSection.Friends);
            AddSystemMessage("Select a friend, then use their action menu to invite them to the current room.");
        }

        /// <summary>
        /// Also closes the attachment dock popup, so the two popups are never left open together.
        /// The click sound is played here, once for every menu entry that calls this.
        /// </summary>
        private void CloseSocialMenu()
        {
            PlayButtonClickSound();
            if (SocialMenuPopup != null)
                SocialMenuPopup.IsOpen = false;

            if (AttachmentDockPopup != null)
                AttachmentDockPopup.IsOpen = false;
        }

        /// <summary>
        /// With unread private messages it jumps straight to the newest unread chat; otherwise it
        /// behaves exactly like the private chat button.
        /// </summary>
        private void SocialPrivateMessages_Click(object sender, RoutedEventArgs e)
        {
            CloseSocialMenu();
            if (unreadPrivateMessageCount > 0)
                OpenMostRecentUnreadPrivateChat();
            else
                PrivateChatButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// The social menu has no presentation of its own to update; it relies on the shared
        /// notification refresh.
        /// </summary>
        private void RefreshSocialMenuPresentation()
        {
            RefreshNotificationPresentation();
        }

        /// <summary>
        /// Builds a themed text box in code. Background and border colors go through
        /// RczSkinManager.AdaptColor so they follow the active skin, while the text color is fixed.
        /// </summary>
        private TextBox CreateFriendTextBox()
        {
            TextBox textBox = new TextBox();
            textBox.Height = 32;
            textBox.Margin = new Thickness(0);
            textBox.Padding = new Thickness(10, 6, 10, 6);
            textBox.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(4, 14, 24)));
            textBox.Foreground = new SolidColorBrush(Color.FromRgb(220, 245, 255));
            textBox.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 238, 255)));
            textBox.BorderThickness = new Thickness(2);
            textBox.FontSize = 13;
            return textBox;
        }

        /// <summary>
        /// Same pattern as the text box, but every color here is adapted to the skin, including the
        /// foreground.
        /// </summary>
        private ListBox CreateFriendListBox()
        {
            ListBox listBox = new ListBox();
            listBox.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(3, 10, 18)));
            listBox.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(210, 245, 255)));
            listBox.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 238, 255)));
            listBox.BorderThickness = new Thickness(1);
            listBox.FontFamily = new FontFamily("Consolas");
            listBox.FontSize = 13;
            return listBox;
        }

        /// <summary>
        /// The style is attached by resource reference, so the button picks up a later change to
        /// RczSecondaryButtonStyle.
        /// </summary>
        private Button CreateFriendButton(string text)
        {
            Button button = new Button();
            button.Content = text;
            button.Height = 32;
            button.FontFamily = new FontFamily("Segoe UI");
            button.FontWeight = FontWeights.Bold;
            button.Cursor = System.Windows.Input.Cursors.Hand;
            button.SetResourceReference(Button.StyleProperty, "RczSecondaryButtonStyle");
            return button;
        }

        /// <summary>
        /// LIST is sent with an empty target; SendFriendCommand skips its missing-target check for
        /// LIST.
        /// </summary>
        private async Task RequestFriendListRefresh()
        {
            await SendFriendCommand("LIST", "");
        }

        /// <summary>
        /// Sends the timeout text to the add-friend status for REQUEST and to the general status
        /// for every other action, the same routing SendFriendCommand uses.
        /// </summary>
        private void HandleFriendActionTimeout(string action, string targetUsername)
        {
            string timeoutMessage = "No response was received from the server. Check your connection and try again.";

            if (string.Equals(action, "REQUEST", StringComparison.OrdinalIgnoreCase))
                SetAddFriendActionStatus(timeoutMessage, false, true);
            else
                SetFriendsActionStatus(timeoutMessage, false, true);
        }

        /// <summary>
        /// Checks a friends command and sends it to the server. The order is: duplicate check, busy
        /// check, working status, connection check, target check, REQUEST-only checks against
        /// cached lists, coordinator start, send. Every early exit overwrites the working status
        /// with its own message. REQUEST messages go to the add-friend panel and all others to the
        /// general status line.
        /// </summary>
        private async Task SendFriendCommand(string action, string targetUsername)
        {
            // Uppercasing makes the packet and the switch in GetFriendActionWorkingMessage match
            // whatever case the caller used, so "accept" becomes "ACCEPT".
            action = CleanNetworkText(action).ToUpperInvariant();
            targetUsername = CleanUserDisplayName(CleanNetworkText(targetUsername));
            bool isListAction = string.Equals(action, "LIST", StringComparison.OrdinalIgnoreCase);
            bool isRequestAction = string.Equals(action, "REQUEST", StringComparison.OrdinalIgnoreCase);

            if (friendActionCoordinator != null)
            {
                // Repeating the same action on the same target is treated as still working, not as
                // an error, so no error sound is played.
                if (friendActionCoordinator.IsPending(action, targetUsername))
                {
                    string duplicateMessage = isListAction
                        ? "A friends refresh is already in progress."
                        : "That friends action is already in progress.";

                    if (isRequestAction)
                        SetAddFriendActionStatus(duplicateMessage, true, false);
                    else
                        SetFriendsActionStatus(duplicateMessage, true, false);
                    return;
                }

                // Only one non-LIST action may be in flight at a time. A LIST refresh is allowed
                // alongside one, and a non-LIST action may start while only a LIST is pending.
                if (!isListAction && friendActionCoordinator.IsNonListActionPending)
                {
                    string busyMessage = "Wait for the current friends action to finish before starting another one.";
                    if (isRequestAction)
                        SetAddFriendActionStatus(busyMessage, false, true);
                    else
                        SetFriendsActionStatus(busyMessage, false, true);
                    PlayErrorSound();
                    return;
                }
            }

            // The working text is shown before the connection check, so a disconnected user
            // briefly sees it before the "must be connected" error replaces it.
            string workingMessage = GetFriendActionWorkingMessage(action, targetUsername);
            if (isRequestAction)
                SetAddFriendActionStatus(workingMessage, true, false);
            else
                SetFriendsActionStatus(workingMessage, true, false);

            try
            {
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    string notConnected = "You must be connected to use friends.";
                    AddSystemMessage(notConnected);
                    if (isRequestAction)
                        SetAddFriendActionStatus(notConnected, false, true);
                    else
                        SetFriendsActionStatus(notConnected, false, true);
                    return;
                }

                // LIST is the only action that may have no target; an empty or whitespace name
                // stops any other action.
                if (!isListAction && string.IsNullOrWhiteSpace(targetUsername))
                {
                    string missingTarget = "A username or selected friend is required.";
                    if (isRequestAction)
                        SetAddFriendActionStatus(missingTarget, false, true);
                    else
                        SetFriendsActionStatus(missingTarget, false, true);
                    return;
                }

                // These checks use the cached collections from the last LIST reply, so they
                // reflect what the client last heard from the server. The own-account check
                // ignores case; the other three use each collection's own Contains.
                if (isRequestAction)
                {
                    if (string.Equals(targetUsername, CleanUserDisplayName(username), StringComparison.OrdinalIgnoreCase))
                    {
                        string ownAccount = "You cannot send a friend request to your own account.";
                        SetAddFriendActionStatus(ownAccount, false, true);
                        PlayErrorSound();
                        return;
                    }

                    // Already-friend and incoming-request cases return without an error sound; the
                    // own-account and blocked cases play one.
                    if (friendNames.Contains(targetUsername))
                    {
                        string alreadyFriend = targetUsername + " is already in your friends list.";
                        SetAddFriendActionStatus(alreadyFriend, false, true);
                        return;
                    }

                    if (pendingFriendRequests.Contains(targetUsername))
                    {
                        string incoming = targetUsername + " already sent you a request. Open Pending Requests to accept or decline it.";
                        SetAddFriendActionStatus(incoming, false, true);
                        return;
                    }

                    if (blockedUserNames.Contains(targetUsername))
                    {
                        string blocked = targetUsername + " is blocked. Unblock that account before sending a friend request.";
                        SetAddFriendActionStatus(blocked, false, true);
                        PlayErrorSound();
                        return;
                    }
                }

                // The coordinator records the action only when ShouldReplacePendingAction allows
                // it. That record is what later IsPending and duplicate checks see.
                if (friendActionCoordinator != null && friendActionCoordinator.ShouldReplacePendingAction(action))
                    friendActionCoordinator.Begin(action, targetUsername);

                // Example: ACCEPT for "Guest1" becomes "FRIEND|ACCEPT|Guest1", and a refresh is
                // just "FRIEND|LIST" with no target field.
                string packet = isListAction
                    ? "FRIEND|LIST"
                    : "FRIEND|" + action + "|" + targetUsername;

                await SendCurrentServerPacketAsync(packet);
            }
            catch (Exception ex)
            {
                // A failed send is reported in chat and in the matching status line. The
                // coordinator is cancelled only if it still shows this exact action and target as
                // pending.
                PlayErrorSound();
                string failure = "Friends command failed: " + ex.Message;
                AddSystemMessage(failure);
                if (isRequestAction)
                    SetAddFriendActionStatus(failure, false, true);
                else
                    SetFriendsActionStatus(failure, false, true);

                if (friendActionCoordinator != null && friendActionCoordinator.IsPending(action, targetUsername))
                    friendActionCoordinator.Cancel();
            }
        }

        /// <summary>
        /// Expects the action already uppercased by SendFriendCommand; any other value falls back
        /// to the generic text.
        /// </summary>
        private static string GetFriendActionWorkingMessage(string action, string targetUsername)
        {
            switch (action)
            {
                case "REQUEST":
                    return "Checking " + targetUsername + " and sending the friend request...";
                case "ACCEPT":
                    return "Accepting " + targetUsername + "...";
                case "DECLINE":
                    return "Declining request from " + targetUsername + "...";
                case "REMOVE":
                    return "Removing " + targetUsername + "...";
                case "BLOCK":
                    return "Blocking " + targetUsername + "...";
                case "UNBLOCK":
                    return "Unblocking " + targetUsername + "...";
                case "LIST":
                    return "Refreshing friends, pending requests, and blocked users...";
                default:
                    return "Processing friends action...";
            }
        }

        /// <summary>
        /// Shows the server's final reply for the action in flight. The pending action is read
        /// before Complete is called, so routing uses the action that was actually running.
        /// </summary>
        private void CompleteFriendActionStatus(string serverMessage, bool isError)
        {
            string actionBeforeClear = PendingFriendAction;

            if (friendActionCoordinator != null)
                friendActionCoordinator.Complete();

            // A blank server message is replaced by a generic success or failure sentence; any
            // other message is trimmed.
            string finalMessage = string.IsNullOrWhiteSpace(serverMessage)
                ? (isError ? "The friends action failed." : "The friends action completed successfully.")
                : serverMessage.Trim();

            if (string.Equals(actionBeforeClear, "REQUEST", StringComparison.OrdinalIgnoreCase))
            {
                SetAddFriendActionStatus(finalMessage, false, isError);
                // Only a successful friend request clears the add-friend box, so after an error
                // the user can fix the name they typed.
                if (!isError && addFriendTextBox != null)
                    addFriendTextBox.Clear();
            }
            else
            {
                SetFriendsActionStatus(finalMessage, false, isError);
            }
        }

        /// <summary>
        /// The field is set to null even when Close throws, so a broken toast is never reused or
        /// closed a second time.
        /// </summary>
        private void CloseFriendActivityToast()
        {
            try
            {
                if (friendActivityToastWindow != null)
                {
                    friendActivityToastWindow.Close();
                    friendActivityToastWindow = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("CloseFriendActivityToast failed.", ex);
                friendActivityToastWindow = null;
            }
        }

        /// <summary>
        /// Shows one sign-in or sign-off toast at the bottom-right of the screen and closes it
        /// after four seconds. Nothing is shown when notifications are off or the cleaned name is
        /// blank. Any earlier toast is closed first, so only one is visible at a time.
        /// </summary>
        private void ShowFriendActivityToast(string friendName, bool signedIn)
        {
            try
            {
                if (!friendActivityNotificationsEnabled)
                    return;

                friendName = CleanUserDisplayName(friendName);
                if (string.IsNullOrWhiteSpace(friendName))
                    return;

                // Closing the previous toast also fires its Closed handler, which stops that
                // toast's timer.
                CloseFriendActivityToast();

                NotificationToastDesignerWindow toast = new NotificationToastDesignerWindow();
                RczSkinManager.PrepareWindow(toast);
                friendActivityToastWindow = toast;
                toast.Title = signedIn ? "Friend Online" : "Friend Offline";
                toast.Width = 360;
                toast.Height = 128;
                toast.ResizeMode = ResizeMode.NoResize;
                toast.WindowStyle = WindowStyle.None;
                toast.AllowsTransparency = true;
                toast.Background = Brushes.Transparent;
                toast.ShowInTaskbar = false;
                toast.Topmost = true;
                toast.FontFamily = new FontFamily("Consolas");
                toast.Owner = this;

                Border card = new Border();
                card.CornerRadius = new CornerRadius(16);
                card.BorderThickness = new Thickness(2);
                // Signed-in toasts use a green accent adapted to the skin; signed-off toasts use
                // the skin's secondary accent.
                card.BorderBrush = new SolidColorBrush(signedIn
                    ? RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 176))
                    : RczSkinManager.CurrentAccentSecondaryColor);
                card.Padding = new Thickness(14);
                card.Background = new LinearGradientBrush(
                    signedIn
                        ? RczSkinManager.AdaptColor(Color.FromRgb(3, 20, 17))
                        : RczSkinManager.AdaptColor(Color.FromRgb(20, 4, 14)),
                    RczSkinManager.AdaptColor(Color.FromRgb(4, 12, 22)),
                    90);
                // A shadow depth of zero keeps the shadow centered, so it forms a glow around the
                // card instead of an offset shadow.
                card.Effect = new DropShadowEffect
                {
                    Color = signedIn
                        ? RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 176))
                        : RczSkinManager.CurrentAccentSecondaryColor,
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = .78
                };

                // Two auto-height rows: the header on top and the body below, so each row sizes to
                // its text.
                Grid grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                TextBlock header = new TextBlock();
                header.Text = signedIn ? "🟢 FRIEND ONLINE" : "⚫ FRIEND OFFLINE";
                header.Foreground = new SolidColorBrush(signedIn
                    ? RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 176))
                    : RczSkinManager.AdaptColor(Color.FromRgb(255, 165, 220)));
                header.FontSize = 15;
                header.FontWeight = FontWeights.ExtraBold;
                header.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(header, 0);
                grid.Children.Add(header);

                TextBlock body = new TextBlock();
                body.Text = friendName + (signedIn ? " signed in." : " signed off.");
                body.Foreground = new SolidColorBrush(Color.FromRgb(235, 250, 255));
                body.FontSize = 13;
                body.FontWeight = FontWeights.Bold;
                body.TextWrapping = TextWrapping.Wrap;
                Grid.SetRow(body, 1);
                grid.Children.Add(body);

                card.Child = grid;
                toast.BodyContent = card;

                // Places the toast 22 pixels in from the work area's right and bottom edges. For a
                // work area ending at x = 1920, Left = 1920 - 360 - 22 = 1538.
                toast.Left = SystemParameters.WorkArea.Right - toast.Width - 22;
                toast.Top = SystemParameters.WorkArea.Bottom - toast.Height - 22;

                // The timer runs on the UI dispatcher, so its tick can close the window directly.
                DispatcherTimer closeTimer = new DispatcherTimer(DispatcherPriority.Background);
                closeTimer.Interval = TimeSpan.FromSeconds(4);
                // The field is cleared only if it still refers to this toast, so a newer toast is
                // not lost when an older one expires.
                closeTimer.Tick += (sender, args) =>
                {
                    try
                    {
                        closeTimer.Stop();
                        if (friendActivityToastWindow == toast)
                            friendActivityToastWindow = null;
                        toast.Close();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("ShowFriendActivityToast failed.", ex);
                    }
                };
                // Handles early closes, such as being replaced by the next toast, by stopping this
                // toast's timer so it cannot fire against a closed window.
                toast.Closed += (sender, args) =>
                {
                    try
                    {
                        closeTimer.Stop();
                        if (friendActivityToastWindow == toast)
                            friendActivityToastWindow = null;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("ShowFriendActivityToast failed.", ex);
                    }
                };

                RczSkinManager.PrepareWindow(toast);
                toast.Show();
                // The timer starts only after Show, so the four seconds count from when the toast
                // appears.
                closeTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowFriendActivityToast failed.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the friends state from a server line split on '|' into at most four fields.
        /// Field 1 holds '^'-separated "name~status" friend entries, field 2 holds pending request
        /// names and field 3 holds blocked names; the first field is not read. Example:
        /// "X|a~ONLINE^b|c|d" gives friends a (online) and b, pending c, blocked d. Because of the
        /// four-field limit, any extra '|' stays inside the blocked field.
        /// </summary>
        private void HandleFriendListPacket(string line)
        {
            // Like the status setter, it re-queues itself on the UI thread, because it changes
            // collections and controls that are bound to the UI.
            if (!Dispatcher.CheckAccess())
            {
                string capturedLine = line;
                Dispatcher.BeginInvoke(new Action<string>(HandleFriendListPacket), capturedLine);
                return;
            }

            try
            {
                // Case-insensitive snapshots taken before clearing, used later to spot friends who
                // just came online or went offline and requests that are new.
                HashSet<string> previousPendingFriendRequests = new HashSet<string>(pendingFriendRequests, StringComparer.OrdinalIgnoreCase);
                HashSet<string> previousOnlineFriends = new HashSet<string>(onlineFriends, StringComparer.OrdinalIgnoreCase);
                friendNames.Clear();
                onlineFriends.Clear();
                pendingFriendRequests.Clear();

                HashSet<string> seenFriends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> seenRequests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string currentUser = CleanUserDisplayName(username);
                string[] parts = line.Split(new[] { '|' }, 4);

                // The blocked list is replaced only when the fourth field is present. It is parsed
                // before friends and requests because both filters below use it; without the
                // field, the old blocked list still filters them. Settings are saved after every
                // rebuild, even an empty one.
                if (parts.Length >= 4)
                {
                    blockedUserNames.Clear();
                    if (!string.IsNullOrWhiteSpace(parts[3]))
                    {
                        string[] blockedEntries = parts[3].Split(new[] { '^' });
                        foreach (string blockedEntry in blockedEntries)
                        {
                            string blockedUser = CleanUserDisplayName(blockedEntry);
                            if (!string.IsNullOrWhiteSpace(blockedUser)
                                && !string.Equals(blockedUser, currentUser, StringComparison.OrdinalIgnoreCase))
                            {
                                blockedUserNames.Add(blockedUser);
                            }
                        }
                    }

                    SaveSettings();
                }

                // Skips blank names, the current user, blocked users and case-insensitive
                // duplicates. For "a^A", only the first "a" is kept.
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    string[] entries = parts[1].Split(new[] { '^' });
                    foreach (string entry in entries)
                    {
                        if (string.IsNullOrWhiteSpace(entry)) continue;
                        string[] fields = entry.Split(new[] { '~' });
                        string friendName = CleanUserDisplayName(fields[0]);
                        if (string.IsNullOrWhiteSpace(friendName)) continue;
                        if (string.Equals(friendName, currentUser, StringComparison.OrdinalIgnoreCase)) continue;
                        if (blockedUserNames.Contains(friendName)) continue;
                        if (!seenFriends.Add(friendName)) continue;

                        friendNames.Add(friendName);
                        // A friend counts as online only when its second field equals ONLINE,
                        // ignoring case; a missing status means offline.
                        if (fields.Length >= 2 && string.Equals(fields[1], "ONLINE", StringComparison.OrdinalIgnoreCase))
                            onlineFriends.Add(friendName);
                    }
                }

                if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
                {
                    string[] pending = parts[2].Split(new[] { '^' });
                    foreach (string requestName in pending)
                    {
                        string cleanRequest = CleanUserDisplayName(requestName);
                        if (string.IsNullOrWhiteSpace(cleanRequest)) continue;
                        if (string.Equals(cleanRequest, currentUser, StringComparison.OrdinalIgnoreCase)) continue;
                        if (blockedUserNames.Contains(cleanRequest)) continue;
                        if (!seenRequests.Add(cleanRequest)) continue;
                        pendingFriendRequests.Add(cleanRequest);
                    }
                }

                // Sorting ignores case. It sets the display order and decides which new request
                // gets the toast further down.
                friendNames.Sort(StringComparer.OrdinalIgnoreCase);
                pendingFriendRequests.Sort(StringComparer.OrdinalIgnoreCase);

                // The first packet only seeds presence and raises no toasts, so friends already
                // online at login do not each trigger one. Later packets raise at most one sign-in
                // and one sign-off toast. If both occur, the sign-off toast replaces the sign-in
                // toast, because ShowFriendActivityToast closes the previous one.
                if (friendPresenceInitialized)
                {
                    foreach (string online in onlineFriends)
                    {
                        if (!previousOnlineFriends.Contains(online))
                        {
                            ShowFriendActivityToast(online, true);
                            PlayPrivateMessageSound();
                            break;
                        }
                    }

                    foreach (string wasOnline in previousOnlineFriends)
                    {
                        if (!onlineFriends.Contains(wasOnline))
                        {
                            ShowFriendActivityToast(wasOnline, false);
                            PlayPrivateMessageSound();
                            break;
                        }
                    }
                }
                else
                {
                    friendPresenceInitialized = true;
                }

                // Every view built from the friend collections is refreshed after each packet,
                // whether or not anything changed.
                RefreshFriendsWindowLists();
                ConferenceRefreshWindow();
                HandlePrivateSessionUserDirectoryUpdated();
                UpdateHeaderNotificationBadge();

                // Attention is raised only while the friends window is closed. The toast is for
                // the first request, in sorted order, that was not pending before. With the window
                // open and requests pending, the attention state is left as it is.
                if (pendingFriendRequests.Count > 0 && friendsWindow == null)
                {
                    StartFriendRequestAttention();
                    for (int index = 0; index < pendingFriendRequests.Count; index++)
                    {
                        string request = pendingFriendRequests[index];
                        if (!previousPendingFriendRequests.Contains(request))
                        {
                            ShowFriendRequestToast(request);
                            PlayPrivateMessageSound();
                            break;
                        }
                    }
                }
                else if (pendingFriendRequests.Count == 0)
                {
                    StopFriendRequestAttention();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleFriendListPacket failed.", ex);
            }
        }


        /// <summary>
        /// Sets the flag and starts the flash timer only if it is not already running, so repeated
        /// calls do not restart it.
        /// </summary>
        private void StartFriendRequestAttention()
        {
            try
            {
                friendRequestAttentionActive = true;

                if (friendRequestFlashTimer != null && !friendRequestFlashTimer.IsEnabled)
                    friendRequestFlashTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartFriendRequestAttention failed.", ex);
            }
        }

        /// <summary>
        /// Clears the flag and stops the timer; stopping a timer that is already stopped does
        /// nothing.
        /// </summary>
        private void StopFriendRequestAttention()
        {
            try
            {
                friendRequestAttentionActive = false;

                if (friendRequestFlashTimer != null)
                    friendRequestFlashTimer.Stop();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopFriendRequestAttention failed.", ex);
            }
        }

        /// <summary>
        /// This handler only ends the attention once the flag is cleared or no requests remain
        /// pending.
        /// </summary>
        private void FriendRequestFlashTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!friendRequestAttentionActive
                    || pendingFriendRequests.Count == 0)
                {
                    StopFriendRequestAttention();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FriendRequestFlashTimer_Tick failed.", ex);
            }
        }

        /// <summary>
        /// Mirrors CloseFriendActivityToast: the reference is dropped even when Close throws.
        /// </summary>
        private void CloseFriendRequestToast()
        {
            try
            {
                if (friendRequestToastWindow != null)
                {
                    friendRequestToastWindow.Close();
                    friendRequestToastWindow = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("CloseFriendRequestToast failed.", ex);
                friendRequestToastWindow = null;
            }
        }

    }
}
