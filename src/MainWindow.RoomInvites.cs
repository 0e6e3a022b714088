/*
 * Drives the room-invite flow, the Public Rooms window session and room-transition and moderation
 * bookkeeping for the main window. Sending an invite goes from a modal dialog through an authority
 * re-check to a built packet on the current server connection. Received invites are parsed, given
 * an invite generation, moved onto the UI thread and re-validated before and after every modal
 * prompt, so an invite that was superseded meanwhile is dropped. The Public Rooms window, room
 * transitions and moderation commands each keep a generation counter, and late work compares the
 * generation it captured with the current one. Public Rooms state is guarded by
 * publicRoomsWindowSync, and UI objects are only touched on the dispatcher thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Concentus;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds and shows a modal invite dialog, with the username box prefilled from prefillUser
        /// after cleaning. The call blocks in ShowDialog until the window closes. Any exception
        /// while building the dialog is turned into a system message instead of propagating.
        /// </summary>
        private async Task ShowPrivateRoomInviteWindow(string prefillUser)
        {
            try
            {
                // Checked before any UI is built, so a user without invite authority or without an
                // open writer gets an error sound and a message instead of an empty dialog.
                if (!CanCurrentUserInvite() || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("Invite is not available for the current connection or account role.");
                    RefreshHostActionsAfterAuthorityChange("invite window denied");
                    return;
                }

                // The layout is built in code and placed into BodyContent. The fixed size and
                // NoResize keep the four auto-height rows inside the 420 by 220 window.
                Windows.DesignerEditable.InviteUserDesignerWindow inviteWindow = new Windows.DesignerEditable.InviteUserDesignerWindow();

                RczSkinManager.PrepareWindow(inviteWindow);

                inviteWindow.Title = "Invite User To Current Room";
                inviteWindow.Width = 420;
                inviteWindow.Height = 220;
                inviteWindow.MinWidth = 400;
                inviteWindow.MinHeight = 210;
                inviteWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                inviteWindow.Owner = this;
                inviteWindow.ResizeMode = ResizeMode.NoResize;
                inviteWindow.SetResourceReference(Control.BackgroundProperty, "RczWindowBackground");
                inviteWindow.FontFamily = new FontFamily("Consolas");

                Border panel = new Border();
                panel.SetResourceReference(Border.BorderBrushProperty, "RczUiAccent");
                panel.BorderThickness = new Thickness(2);
                panel.CornerRadius = new CornerRadius(12);
                panel.SetResourceReference(Border.BackgroundProperty, "RczCardSurface");
                panel.Padding = new Thickness(14);
                panel.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = RczSkinManager.CurrentUiAccentColor,
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.55
                };

                Grid inviteGrid = new Grid();
                inviteGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inviteGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inviteGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inviteGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                TextBlock inviteHeading = new TextBlock();
                inviteHeading.Text = "INVITE USER TO ROOM";
                inviteHeading.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");
                inviteHeading.FontSize = 18;
                inviteHeading.FontWeight = FontWeights.Bold;
                inviteHeading.Margin = new Thickness(0, 0, 0, 12);
                Grid.SetRow(inviteHeading, 0);
                inviteGrid.Children.Add(inviteHeading);

                TextBlock inviteUserLabel = new TextBlock();
                inviteUserLabel.Text = "Username";
                inviteUserLabel.SetResourceReference(TextBlock.ForegroundProperty, "RczTextPrimary");
                inviteUserLabel.FontSize = 12;
                inviteUserLabel.FontWeight = FontWeights.Bold;
                inviteUserLabel.Margin = new Thickness(0, 0, 0, 6);
                Grid.SetRow(inviteUserLabel, 1);
                inviteGrid.Children.Add(inviteUserLabel);

                TextBox inviteTextBox = new TextBox();
                inviteTextBox.Height = 32;
                inviteTextBox.Text = CleanUserDisplayName(prefillUser);
                inviteTextBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
                inviteTextBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
                inviteTextBox.SetResourceReference(Control.BorderBrushProperty, "RczBorder");
                inviteTextBox.BorderThickness = new Thickness(2);
                inviteTextBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "RczUiAccent");
                inviteTextBox.Padding = new Thickness(8, 4, 8, 4);
                inviteTextBox.FontSize = 13;
                Grid.SetRow(inviteTextBox, 2);
                inviteGrid.Children.Add(inviteTextBox);

                // Star column for the hint text, then a 10-pixel gap, the 100-pixel INVITE button,
                // another gap and the 100-pixel CANCEL button, which puts the buttons in columns 2
                // and 4.
                Grid inviteButtonRow = new Grid();
                inviteButtonRow.Margin = new Thickness(0, 16, 0, 0);
                inviteButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                inviteButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                inviteButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                inviteButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                inviteButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

                TextBlock inviteHint = new TextBlock();
                inviteHint.Text = "Press Invite or Enter.";
                inviteHint.SetResourceReference(TextBlock.ForegroundProperty, "RczTextSecondary");
                inviteHint.FontSize = 10.5;
                inviteHint.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(inviteHint, 0);
                inviteButtonRow.Children.Add(inviteHint);

                Button inviteSendButton = new Button();
                inviteSendButton.Content = "INVITE";
                inviteSendButton.Height = 34;
                inviteSendButton.FontWeight = FontWeights.Bold;
                inviteSendButton.SetResourceReference(FrameworkElement.StyleProperty, "RczPrimaryButtonStyle");
                Grid.SetColumn(inviteSendButton, 2);
                inviteButtonRow.Children.Add(inviteSendButton);

                Button inviteCancelButton = new Button();
                inviteCancelButton.Content = "CANCEL";
                inviteCancelButton.Height = 34;
                inviteCancelButton.FontWeight = FontWeights.Bold;
                inviteCancelButton.SetResourceReference(FrameworkElement.StyleProperty, "RczSecondaryButtonStyle");
                Grid.SetColumn(inviteCancelButton, 4);
                inviteButtonRow.Children.Add(inviteCancelButton);

                Grid.SetRow(inviteButtonRow, 3);
                inviteGrid.Children.Add(inviteButtonRow);

                // Shared by the button click and the Enter key, so pressing Enter and then
                // clicking sends one invite rather than two.
                bool sentInvite = false;
                Action sendInviteAction = async () =>
                {
                    if (sentInvite)
                        return;

                    // Authority is checked again at click time because the account role or
                    // connection can change while the dialog is open. In that case the dialog
                    // closes without sending anything.
                    if (!CanCurrentUserInvite() || writer == null)
                    {
                        PlayErrorSound();
                        AddSystemMessage("Invite permission changed. The invite was not sent.");
                        RefreshHostActionsAfterAuthorityChange("invite action denied");
                        inviteWindow.Close();
                        return;
                    }

                    // Set before the await, so a second trigger during the network send returns at
                    // the guard above.
                    sentInvite = true;
                    PlayButtonClickSound();

                    // SendPrivateRoomInvite checks authority a third time and validates the name
                    // itself, so this lambda passes the raw text box content.
                    await SendPrivateRoomInvite(inviteTextBox.Text);

                    inviteWindow.Close();
                };

                inviteSendButton.Click += (s, e) => sendInviteAction();

                inviteCancelButton.Click += (s, e) =>
                {
                    PlayButtonClickSound();
                    inviteWindow.Close();
                };

                inviteTextBox.KeyDown += (s, e) =>
                {
                    // Marking the key handled stops Enter from also reaching the dialog's default
                    // handling after the invite has been sent.
                    if (e.Key == Key.Return)
                    {
                        sendInviteAction();
                        e.Handled = true;
                    }
                };

                panel.Child = inviteGrid;
                inviteWindow.BodyContent = panel;

                // Focus and select-all wait until Loaded, when the text box is part of a live
                // visual tree and can take keyboard focus, so typing replaces the prefilled name.
                inviteWindow.Loaded += (s, e) =>
                {
                    inviteTextBox.Focus();
                    inviteTextBox.SelectAll();
                };

                RczSkinManager.PrepareWindow(inviteWindow);

                inviteWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                AddSystemMessage("Invite popup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks invite authority, asks roomWorkflowCoordinator to build the invite packet and
        /// sends it on the current server connection. A builder rejection shows the builder's own
        /// error text, and any exception becomes an "Invite failed" message, so callers never see
        /// it thrown.
        /// </summary>
        private async Task SendPrivateRoomInvite(string targetUsername)
        {
            try
            {
                bool inviteAuthority = CanCurrentUserInvite();
                if (!inviteAuthority || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("Invite permission is not available for the current account role.");
                    RefreshHostActionsAfterAuthorityChange("invite send denied");
                    return;
                }

                string packet;
                string error;
                // The same authority flag just checked is passed in, so the builder and this guard
                // work from one reading rather than two separate calls.
                if (!roomWorkflowCoordinator.TryBuildInviteCommand(CleanNetworkText(targetUsername), inviteAuthority, out packet, out error))
                {
                    PlayErrorSound();
                    AddSystemMessage(error);
                    return;
                }

                await SendCurrentServerPacketAsync(packet);
            }
            catch (Exception ex)
            {
                PlayErrorSound();
                AddSystemMessage("Invite failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Entry point for a private-room invite line from the server, which may arrive on a
        /// background thread. The line is parsed and its fields cleaned, an invite operation is
        /// started, and presentation runs on the UI thread. Failures are logged, and the user still
        /// gets a short notice that an invite arrived.
        /// </summary>
        private async Task HandlePrivateRoomInviteNoticeAsync(string line)
        {
            try
            {
                Services.Rooms.RoomInvite invite;
                if (!roomWorkflowCoordinator.TryParsePrivateInvite(line, out invite))
                {
                    AddSystemMessage("You received a private room invite, but the room information was incomplete.");
                    return;
                }
                string fromUser = CleanUserDisplayName(invite.FromUser);
                string invitedRoom = CleanDisplayText(invite.RoomName);
                string invitePassword = CleanDisplayText(invite.Password);

                long inviteGeneration;
                // A false result means no operation was started for this invite, so nothing is
                // shown. Otherwise the returned generation goes with every later stage so that
                // each stage can check it is still current.
                if (!TryBeginRoomInviteOperation("PRIVATE", fromUser, invitedRoom, out inviteGeneration))
                    return;

                // InvokeAsync only starts the presentation method on the UI thread and captures
                // its Task. Awaiting that Task outside the dispatcher call makes this method wait
                // for the whole prompt-and-connect sequence and receive any exception it rethrows.
                if (!Dispatcher.CheckAccess())
                {
                    Task uiTask = null;
                    await Dispatcher.InvokeAsync(delegate
                    {
                        uiTask = HandlePrivateRoomInvitePresentationAsync(inviteGeneration, fromUser, invitedRoom, invitePassword);
                    });

                    if (uiTask != null)
                        await uiTask;

                    return;
                }

                await HandlePrivateRoomInvitePresentationAsync(inviteGeneration, fromUser, invitedRoom, invitePassword);
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateRoomInviteNoticeAsync failed.", ex);
                AddSystemMessage("You received a private room invite.");
            }
        }

        /// <summary>
        /// Runs on the UI thread. It re-checks the invite generation before the prompt, after the
        /// prompt and before showing the new window, because the modal prompt can stay open while a
        /// newer invite or a room change replaces this one. Each exit path except a stale check
        /// calls CompleteRoomInviteOperation with its own reason.
        /// </summary>
        private async Task HandlePrivateRoomInvitePresentationAsync(
            long inviteGeneration,
            string fromUser,
            string invitedRoom,
            string invitePassword)
        {
            if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "showing private-room invite"))
                return;

            AddSystemMessage(fromUser + " invited you to private room: " + invitedRoom);

            MessageBoxResult joinInviteRoom = RczMessageBox.Show(
                "Join private room now?\n\nRoom: " + invitedRoom,
                "Private Room Invite",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The modal prompt can stay open for a long time, so the choice is dropped if the
            // invite stopped being current meanwhile.
            if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "processing private-room invite choice"))
                return;

            if (joinInviteRoom != MessageBoxResult.Yes)
            {
                CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "private-room invite declined");
                AddSystemMessage("Private room invite declined.");
                return;
            }

            // Accepting opens a separate top-level MainWindow with no owner and its own taskbar
            // entry. It copies this window's account session and is set up for the invited room
            // with the cleaned password.
            MainWindow privateRoomWindow = new MainWindow();
            privateRoomWindow.Owner = null;
            privateRoomWindow.ShowInTaskbar = true;
            privateRoomWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            privateRoomWindow.CopyAccountSessionFrom(this);
            privateRoomWindow.PreparePrivateRoomWindow(username, invitedRoom, invitePassword);

            // The stale check comes after window setup but before Show, so an invite replaced
            // during setup closes a window the user never saw.
            if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "opening private-room invite window"))
            {
                privateRoomWindow.Close();
                return;
            }

            privateRoomWindow.Show();
            try
            {
                await privateRoomWindow.ConnectToServer();
                CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "private-room invite accepted");
            }
            catch
            {
                try { privateRoomWindow.Close(); } catch { }
                CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "private-room invite connection failed");
                throw;
            }
        }

        /// <summary>
        /// Same pipeline as the private-room notice, for the public-invite line format, without a
        /// password. The parse result, invite generation and UI-thread handoff work the same way.
        /// </summary>
        private async Task HandlePublicRoomInviteNoticeAsync(string line)
        {
            try
            {
                Services.Rooms.RoomInvite invite;
                if (!roomWorkflowCoordinator.TryParsePublicInvite(line, out invite))
                {
                    AddSystemMessage("You received a room invite, but the room information was incomplete.");
                    return;
                }
                string fromUser = CleanUserDisplayName(invite.FromUser);
                string invitedRoom = CleanDisplayText(invite.RoomName);

                long inviteGeneration;
                if (!TryBeginRoomInviteOperation("PUBLIC", fromUser, invitedRoom, out inviteGeneration))
                    return;

                if (!Dispatcher.CheckAccess())
                {
                    Task uiTask = null;
                    await Dispatcher.InvokeAsync(delegate
                    {
                        uiTask = HandlePublicRoomInvitePresentationAsync(inviteGeneration, fromUser, invitedRoom);
                    });

                    if (uiTask != null)
                        await uiTask;

                    return;
                }

                await HandlePublicRoomInvitePresentationAsync(inviteGeneration, fromUser, invitedRoom);
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePublicRoomInviteNoticeAsync failed.", ex);
                AddSystemMessage("You received a room invite.");
            }
        }

        /// <summary>
        /// Runs on the UI thread and prompts the user to join the invited public room, gated by the
        /// same generation checks before and after the prompt. How an accepted invite is carried
        /// out depends on whether this window is a private-room instance.
        /// </summary>
        private async Task HandlePublicRoomInvitePresentationAsync(
            long inviteGeneration,
            string fromUser,
            string invitedRoom)
        {
            if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "showing public-room invite"))
                return;

            AddSystemMessage(fromUser + " invited you to public room: " + invitedRoom);

            MessageBoxResult joinInviteRoom = RczMessageBox.Show(
                "Join public room now?\n\nRoom: " + invitedRoom,
                "Public Room Invite",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "processing public-room invite choice"))
                return;

            if (joinInviteRoom != MessageBoxResult.Yes)
            {
                CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "public-room invite declined");
                AddSystemMessage("Public room invite declined.");
                return;
            }

            // From a private room window, a public-room invite opens a new child
            // window that copies the authenticated session.
            if (isPrivateRoomWindowInstance)
            {
                MainWindow publicRoomWindow = new MainWindow();
                publicRoomWindow.Owner = this;
                publicRoomWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                publicRoomWindow.CopyAccountSessionFrom(this);

                // The child window's username and room-name boxes are filled when those controls
                // exist, so they show the invited room and the copied user.
                if (publicRoomWindow.UsernameTextBox != null)
                    publicRoomWindow.UsernameTextBox.Text = username;

                if (publicRoomWindow.RoomNameTextBox != null)
                    publicRoomWindow.RoomNameTextBox.Text = invitedRoom;

                if (!IsCurrentRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "opening public-room invite window"))
                {
                    publicRoomWindow.Close();
                    return;
                }

                // A failed switch closes the child window, records the failure and rethrows to the
                // notice handler, as in the private-room path.
                publicRoomWindow.Show();
                try
                {
                    await publicRoomWindow.SwitchToPublicRoom(invitedRoom);
                    CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "public-room invite accepted in new window");
                }
                catch
                {
                    try { publicRoomWindow.Close(); } catch { }
                    CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "public-room invite connection failed");
                    throw;
                }
                return;
            }

            // In a normal window the invite operation is completed before the switch, so an
            // exception from SwitchToPublicRoom reaches the notice handler's catch after the
            // operation has already been recorded as accepted.
            CompleteRoomInviteOperation(inviteGeneration, fromUser, invitedRoom, "public-room invite accepted");
            await SwitchToPublicRoom(invitedRoom);
        }

        /// <summary>
        /// Leaving the button with the left button still down and mouse capture held counts as a
        /// drag, and push-to-talk stays held. In every other case the held state is force-released,
        /// so transmit does not stay on after the pointer leaves.
        /// </summary>
        private void PushToTalkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Keep push-to-talk held while the button still has mouse capture
            // and the left mouse button is pressed.
            if (PushToTalkButton != null &&
                PushToTalkButton.IsMouseCaptured &&
                Mouse.LeftButton == MouseButtonState.Pressed)
            {
                MarkPttCertificationDragObserved();
                return;
            }

            // Reset before the forced release so the drag marker from an earlier held press does
            // not carry over to the next press.
            pttCertificationPointerLeftWhileHeld = false;
            ForceReleaseRoomPushToTalk("mouse leave without active capture");
        }

        /// <summary>
        /// Keeps the in-memory flag in step with the checkbox on every change, but writes settings
        /// only after the window has loaded, while saving is not suppressed, and never from a
        /// private-room window instance. Errors are only logged.
        /// </summary>
        private void SaveUserRoomCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SaveUserRoomCheckBox != null)
                    saveUserRoomEnabled = SaveUserRoomCheckBox.IsChecked == true;

                // Before the window has loaded, a change comes from restoring the checkbox rather
                // than from the user, so settings are not written back and no status line is
                // posted.
                if (!IsLoaded || skipSettingsSave || isPrivateRoomWindowInstance)
                    return;

                SaveSettings();

                if (saveUserRoomEnabled)
                    AddClientStatusMessage("Save User / Room enabled.");
                else
                    AddClientStatusMessage("Save User / Room disabled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("SaveUserRoomCheckBox_Changed failed.", ex);
            }
        }

        // ------------------------------------------------------------
        // PUBLIC ROOMS ASYNCHRONOUS WINDOW SESSION
        // ------------------------------------------------------------
        private int BeginPublicRoomsWindowSession(
            Window roomsWindow,
            Button refreshButton,
            TextBlock refreshStatus)
        {
            CancellationTokenSource oldCancellation;
            int generation;

            lock (publicRoomsWindowSync)
            {
                oldCancellation = publicRoomsWindowCancellation;

                publicRoomsWindowCancellation = new CancellationTokenSource();
                generation = ++publicRoomsWindowGeneration;
                publicRoomsRequestGeneration++;

                activePublicRoomsWindow = roomsWindow;
                activePublicRoomsRefreshButton = refreshButton;
                activePublicRoomsRefreshStatus = refreshStatus;
                activePublicRoomButtons.Clear();
                publicRoomsJoinInProgress = false;
                publicRoomsJoinTarget = "";
            }

            // The old token source is cancelled and disposed after the lock is released, so
            // callbacks registered on that token never run while publicRoomsWindowSync is held.
            if (oldCancellation != null)
            {
                try { oldCancellation.Cancel(); } catch { }
                oldCancellation.Dispose();
            }

            return generation;
        }

        /// <summary>
        /// Tears down the session only when the caller's generation is still the current window
        /// generation. For example, if Begin returned 1 and later 2, a call with 1 does nothing, so
        /// a stale window cannot clear the state of a newer one.
        /// </summary>
        private void EndPublicRoomsWindowSession(int generation)
        {
            CancellationTokenSource token = null;

            lock (publicRoomsWindowSync)
            {
                if (generation != publicRoomsWindowGeneration)
                    return;

                token = publicRoomsWindowCancellation;
                publicRoomsWindowCancellation = null;
                activePublicRoomsWindow = null;
                activePublicRoomsRefreshButton = null;
                activePublicRoomsRefreshStatus = null;
                publicRoomCountTextBlocks.Clear();
                activePublicRoomButtons.Clear();
                publicRoomsJoinInProgress = false;
                publicRoomsJoinTarget = "";
                // Raising both counters here also makes a second End with the same generation do
                // nothing, and makes every request still in flight fail
                // IsCurrentPublicRoomsRequest.
                publicRoomsWindowGeneration++;
                publicRoomsRequestGeneration++;
            }

            if (token != null)
            {
                try { token.Cancel(); } catch { }
                token.Dispose();
            }
        }

        /// <summary>
        /// Starts a fresh room-count request for the open Public Rooms window and cancels the
        /// previous one. Only the request generation is raised, so the window session stays the
        /// same while older request results become stale. The call returns at once when no visible
        /// window is tracked.
        /// </summary>
        private async Task RefreshPublicRoomsWindowAsync()
        {
            CancellationTokenSource oldCancellation;
            CancellationTokenSource newCancellation;
            int generation;

            lock (publicRoomsWindowSync)
            {
                if (activePublicRoomsWindow == null || !activePublicRoomsWindow.IsVisible)
                    return;

                oldCancellation = publicRoomsWindowCancellation;
                newCancellation = new CancellationTokenSource();
                publicRoomsWindowCancellation = newCancellation;
                generation = ++publicRoomsRequestGeneration;
            }

            if (oldCancellation != null)
            {
                try { oldCancellation.Cancel(); } catch { }
                oldCancellation.Dispose();
            }

            // The token and generation captured under the lock are passed on, and
            // IsCurrentPublicRoomsRequest compares that generation with
            // publicRoomsRequestGeneration.
            await RequestPublicRoomCountsAsync(newCancellation.Token, generation);
        }

        /// <summary>
        /// A request counts as current only when its token is not cancelled, shutdown has not
        /// started, its generation matches publicRoomsRequestGeneration and a visible window is
        /// tracked. Both cheap checks come before taking the lock.
        /// </summary>
        private bool IsCurrentPublicRoomsRequest(int generation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested || applicationShutdownStarted)
                return false;

            lock (publicRoomsWindowSync)
            {
                return generation == publicRoomsRequestGeneration &&
                       activePublicRoomsWindow != null &&
                       activePublicRoomsWindow.IsVisible;
            }
        }

        /// <summary>
        /// Updates the refresh button and status text from any thread. Off the UI thread the call
        /// is re-posted at Background priority and returns before the update happens. A null or
        /// blank status is shown as "Ready", and busy disables the button and changes its caption.
        /// </summary>
        private void SetPublicRoomsRefreshState(bool busy, string status)
        {
            if (Dispatcher == null || Dispatcher.HasShutdownStarted)
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new Action(() => SetPublicRoomsRefreshState(busy, status)),
                    DispatcherPriority.Background);
                return;
            }

            Button button;
            TextBlock statusText;
            Window window;

            // Control references are copied under the lock and used after it is released, so UI
            // property setters never run while publicRoomsWindowSync is held.
            lock (publicRoomsWindowSync)
            {
                button = activePublicRoomsRefreshButton;
                statusText = activePublicRoomsRefreshStatus;
                window = activePublicRoomsWindow;
            }

            if (window == null || !window.IsVisible)
                return;

            if (button != null)
            {
                button.IsEnabled = !busy;
                button.Content = busy ? "Refreshing..." : "Refresh";
            }

            if (statusText != null)
                statusText.Text = string.IsNullOrWhiteSpace(status) ? "Ready" : status;
        }

        /// <summary>
        /// Brings an already open Public Rooms window to the front and returns true. It returns
        /// false when no visible window is tracked or activation throws, so the caller can go on to
        /// create a new window.
        /// </summary>
        private bool TryActivateExistingPublicRoomsWindow()
        {
            Window window;

            lock (publicRoomsWindowSync)
            {
                window = activePublicRoomsWindow;
            }

            if (window == null || !window.IsVisible)
                return false;

            try
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.Activate();
                // Setting Topmost on and then off raises the window above other windows without
                // leaving it always on top.
                window.Topmost = true;
                window.Topmost = false;
                window.Focus();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not reactivate the Public Rooms window.", ex);
                return false;
            }
        }

        /// <summary>
        /// Tracks a room button so joins can disable it. A button registered while a join is
        /// running starts disabled, so it matches the buttons that TryBeginPublicRoomJoin already
        /// turned off.
        /// </summary>
        private void RegisterPublicRoomButton(Button roomButton)
        {
            if (roomButton == null)
                return;

            lock (publicRoomsWindowSync)
            {
                activePublicRoomButtons.Add(roomButton);
                roomButton.IsEnabled = !publicRoomsJoinInProgress;
            }
        }

        /// <summary>
        /// Allows only one public-room join at a time. The first caller sets the in-progress flag
        /// and the target (null is stored as empty) and disables every tracked button, and it gets
        /// true. Each later caller gets false until CompletePublicRoomJoinAttempt runs.
        /// </summary>
        private bool TryBeginPublicRoomJoin(string roomNameToJoin)
        {
            lock (publicRoomsWindowSync)
            {
                if (publicRoomsJoinInProgress)
                    return false;

                publicRoomsJoinInProgress = true;
                publicRoomsJoinTarget = roomNameToJoin ?? "";

                for (int i = 0; i < activePublicRoomButtons.Count; i++)
                {
                    Button roomButton = activePublicRoomButtons[i];
                    if (roomButton != null)
                        roomButton.IsEnabled = false;
                }

                return true;
            }
        }

        /// <summary>
        /// Clears the join flag and target and re-enables every tracked button. The refresh state
        /// is set after the lock is released because SetPublicRoomsRefreshState takes the same lock
        /// and may post to the dispatcher.
        /// </summary>
        private void CompletePublicRoomJoinAttempt(string status)
        {
            lock (publicRoomsWindowSync)
            {
                publicRoomsJoinInProgress = false;
                publicRoomsJoinTarget = "";

                for (int i = 0; i < activePublicRoomButtons.Count; i++)
                {
                    Button roomButton = activePublicRoomButtons[i];
                    if (roomButton != null)
                        roomButton.IsEnabled = true;
                }
            }

            SetPublicRoomsRefreshState(false, status);
        }

        /// <summary>
        /// The last count time is written and read only under the lock, so a reader on another
        /// thread sees a whole DateTime value rather than a partly written one.
        /// </summary>
        private void MarkPublicRoomCountsReceived()
        {
            lock (publicRoomsWindowSync)
            {
                publicRoomsLastCountsUtc = DateTime.UtcNow;
            }
        }

        private System.DateTime GetPublicRoomCountsTimestamp()
        {
            lock (publicRoomsWindowSync)
            {
                return publicRoomsLastCountsUtc;
            }
        }

        /// <summary>
        /// Starts a room-transition operation and returns its generation, for the caller to pass to
        /// the later IsCurrent and Complete checks. The counter is raised with Interlocked, while
        /// kind, target and the active flag are plain field writes after it. A null kind is stored
        /// as empty.
        /// </summary>
        private long BeginRoomTransitionOperation(string kind, string targetRoom)
        {
            long generation = System.Threading.Interlocked.Increment(ref roomTransitionOperationGeneration);
            activeRoomTransitionKind = kind ?? string.Empty;
            activeRoomTransitionTarget = CleanDisplayText(targetRoom);
            roomTransitionOperationActive = true;
            AppLogger.Info("Room transition operation armed. Generation=" + generation +
                "; Kind=" + activeRoomTransitionKind +
                "; Target=" + activeRoomTransitionTarget + ".");
            return generation;
        }

        /// <summary>
        /// Captures the current room-transition generation without assigning it to a new
        /// operation.
        /// </summary>
        private long CaptureRoomTransitionOperation()
        {
            return System.Threading.Interlocked.Read(ref roomTransitionOperationGeneration);
        }

        /// <summary>
        /// Returns the personal home room targeted by an active return-home transition.
        /// </summary>
        private bool TryGetActiveReturnHomeTarget(out string targetRoom)
        {
            targetRoom = string.Empty;
            if (!roomTransitionOperationActive ||
                !string.Equals(activeRoomTransitionKind, "return-home", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string candidate = CleanDisplayText(activeRoomTransitionTarget);
            if (string.IsNullOrWhiteSpace(candidate) || !IsPersonalHomeRoom(candidate))
            {
                return false;
            }

            targetRoom = candidate;
            return true;
        }

        /// <summary>
        /// A transition is current when one is active, the generation is positive and equals the
        /// counter, and the expected target is blank or equals the active target ignoring case. For
        /// example, Begin returns 5 for a room and a later Begin returns 6, so a check with 5 fails
        /// and is logged as discarded work.
        /// </summary>
        private bool IsCurrentRoomTransitionOperation(long generation, string expectedTarget, string operation)
        {
            long current = System.Threading.Interlocked.Read(ref roomTransitionOperationGeneration);
            string expected = CleanDisplayText(expectedTarget);
            bool currentOperation = roomTransitionOperationActive &&
                generation > 0L && generation == current &&
                (string.IsNullOrWhiteSpace(expected) ||
                 string.Equals(expected, activeRoomTransitionTarget, StringComparison.OrdinalIgnoreCase));
            if (!currentOperation)
            {
                AppLogger.Info("Discarded stale room transition work before " + operation +
                    ". ExpectedGeneration=" + generation + "; CurrentGeneration=" + current +
                    "; ExpectedTarget=" + expected + "; CurrentTarget=" + activeRoomTransitionTarget + ".");
            }
            return currentOperation;
        }

        /// <summary>
        /// Only the current generation can clear the active flag. The counter is not raised, so
        /// later checks with the same generation fail because the operation is no longer active,
        /// while a Capture value taken earlier still matches.
        /// </summary>
        private void CompleteRoomTransitionOperation(long generation, string reason)
        {
            long current = System.Threading.Interlocked.Read(ref roomTransitionOperationGeneration);
            if (generation <= 0L || generation != current)
                return;
            roomTransitionOperationActive = false;
            AppLogger.Info("Room transition operation completed. Generation=" + generation +
                "; Kind=" + activeRoomTransitionKind +
                "; Target=" + activeRoomTransitionTarget +
                "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Raising the counter makes every generation handed out so far stale at once. Clearing
        /// kind and target also makes TryGetActiveReturnHomeTarget return false.
        /// </summary>
        private void CancelRoomTransitionOperations(string reason)
        {
            long generation = System.Threading.Interlocked.Increment(ref roomTransitionOperationGeneration);
            activeRoomTransitionKind = string.Empty;
            activeRoomTransitionTarget = string.Empty;
            roomTransitionOperationActive = false;
            AppLogger.Info("Room transition operations invalidated. Generation=" + generation +
                "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Clears room-switch and private-room authority state after a room transition
        /// ended without JOINOK. Returns false when the given transition is no longer current.
        /// </summary>
        private bool CompleteFailedOrCancelledRoomTransition(long transitionGeneration, string expectedRoom, string reason)
        {
            string expected = CleanDisplayText(expectedRoom);
            if (transitionGeneration > 0L &&
                !IsCurrentRoomTransitionOperation(transitionGeneration, expected, "finalizing failed or cancelled room transition"))
            {
                return false;
            }

            // Pending join expectations and private-room authentication work are cancelled first,
            // so late replies from the abandoned transition cannot act on the room state that is
            // reset below.
            CancelExpectedRoomJoin("room transition ended without JOINOK: " + (reason ?? string.Empty));
            InvalidatePrivateRoomAuthOperations("room transition ended without JOINOK: " + (reason ?? string.Empty));
            pendingRoomSwitchName = string.Empty;
            roomSwitchRetryCount = 0;
            InvalidatePrivateRoomAuthority("room transition terminal cleanup");
            currentUserIsCreator = false;
            privateRoomEnabled = false;
            privateRoomPassword = string.Empty;
            // Creator and private-room flags are cleared in three places, the window fields, the
            // account session and the authority object, so that none of them still reports the
            // abandoned room.
            accountSession.ConfigurePrivateRoomSession(false);
            accountAuthority.CurrentUserIsCreator = false;
            SetRoomAuthoritySettled(false, "room transition ended without server authorization: " + (reason ?? string.Empty));
            SetConnectionExperienceState(string.Empty, string.Empty, false, false);
            CompleteRoomSwitchState("room switch failed or cancelled");
            if (transitionGeneration > 0L)
                CompleteRoomTransitionOperation(transitionGeneration, reason ?? string.Empty);
            AppLogger.Info("Room transition terminal cleanup complete. Generation=" + transitionGeneration +
                "; Room=" + expected + "; Reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        // ------------------------------------------------------------
        // ADMIN MODERATION CONFIRMATIONS
        // ------------------------------------------------------------
        private int ArmModerationCommandOperation(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return 0;

            string[] parts = command.Split('|');
            string action = parts.Length > 0 ? parts[0].Trim().ToUpperInvariant() : string.Empty;
            if (!IsCorrelatedModerationAction(action))
                return 0;

            string target = parts.Length > 1 ? CleanUserDisplayName(parts[1]) : string.Empty;
            string argument = parts.Length > 2 ? (parts[2] ?? string.Empty).Trim() : string.Empty;

            lock (moderationCommandCorrelationGate)
            {
                // Only one operation per action is pending at a time. An earlier operation of the
                // same action is removed and recorded in the audit trail as replaced, so a late
                // reply to it will not find it.
                int previousGeneration;
                if (latestModerationGenerationByAction.TryGetValue(action, out previousGeneration))
                {
                    PendingModerationOperation previous;
                    if (pendingModerationByGeneration.TryGetValue(previousGeneration, out previous))
                    {
                        RemovePendingModerationOperation(previous);
                        ObneBex.Services.Moderation.ModerationAuditTrail.Record("CANCELLED", previous.Generation, previous.Action, previous.Room, previous.Target, "REPLACED", "Replaced by a newer operation of the same action type");
                    }
                }

                // The room and the connection-session ticket are captured now, so a later
                // confirmation can be compared with the state at the time the command was sent.
                moderationCommandGeneration++;
                PendingModerationOperation operation = new PendingModerationOperation
                {
                    Generation = moderationCommandGeneration,
                    Action = action,
                    Room = roomName ?? string.Empty,
                    Target = target,
                    Argument = argument,
                    SessionTicket = CaptureConnectionSessionWorkTicket(),
                    ArmedUtc = DateTime.UtcNow
                };
                // One-shot timer: it fires once after ModerationOperationTimeout with the
                // generation as its state, and the infinite period stops it from firing again.
                operation.TimeoutTimer = new System.Threading.Timer(
                    OnModerationOperationTimeout,
                    operation.Generation,
                    ModerationOperationTimeout,
                    System.Threading.Timeout.InfiniteTimeSpan);

                // Stored by generation for confirmation lookup and by action for replacement, so
                // both maps stay in step under moderationCommandCorrelationGate.
                pendingModerationByGeneration[operation.Generation] = operation;
                latestModerationGenerationByAction[action] = operation.Generation;
                AppLogger.Info("Moderation operation armed. Generation=" + operation.Generation +
                    ", Action=" + operation.Action +
                    ", Room=" + operation.Room +
                    ", Target=" + operation.Target + ".");
                ObneBex.Services.Moderation.ModerationAuditTrail.Record("ARMED", operation.Generation, operation.Action, operation.Room, operation.Target, "PENDING", string.Empty);
                SetAdminModerationActionPending(operation.Action, true, operation.Action + " pending server confirmation...");

                return operation.Generation;
            }
        }

    }
}
