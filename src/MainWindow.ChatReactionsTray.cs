/*
 * Restores a camera conference after the room connection recovers, handles keyboard shortcuts and
 * a searchable command palette, builds the chat context menu and hover-bar reactions, and runs the
 * system tray icon and room notification sounds. Conference recovery reads a stored intent
 * (requested flag, generation, room, user, window and join state) under conferenceRecoverySync. An
 * Interlocked flag lets only one restore run at a time, and the restore core re-checks
 * IsConferenceRecoveryRestoreCurrent after every await because the session can change while it
 * waits. Both reaction paths, the context-menu buttons and the hover-bar buttons, send REACT
 * packets through TryBeginReactionOperation and EndReactionOperation, which share the
 * pendingReactionOperations collection to block a duplicate in-flight send. Tray menu handlers
 * queue their work onto the window's Dispatcher with BeginInvoke.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using ObneBex.Services.Identity;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Takes a snapshot of the recovery intent and drops stale or mismatched requests. It then
        /// claims the single-restore flag and runs the core on the UI thread. Whatever the outcome,
        /// it clears the intent when this generation still owns it, releases the flag, and then
        /// starts any newer recovery that was coalesced while it ran.
        /// </summary>
        private async Task RestoreConferenceAfterNetworkRecoveryAsync(
            int networkRecoveryGeneration,
            string recoveredUser,
            string recoveredRoom)
        {
            var reopenWindow = false;
            var rejoinConference = false;
            var shouldRestore = false;
            string expectedRoom;
            string expectedUser;

            // All five intent fields are copied under one lock so they describe the same request.
            // Separate reads could mix a generation with another request's room or user.
            lock (conferenceRecoverySync)
            {
                // A request belongs to this call only if it is still requested and has the same
                // generation. For example, a call for generation 3 is skipped when the stored
                // generation is already 4.
                shouldRestore = conferenceRecoveryRequested
                    && conferenceRecoveryGeneration == networkRecoveryGeneration;
                reopenWindow = conferenceRecoveryWindowWasOpen;
                rejoinConference = conferenceRecoveryWasJoined;
                expectedRoom = conferenceRecoveryRoom;
                expectedUser = conferenceRecoveryUser;
            }

            if (!shouldRestore)
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} skipped because no conference was active before the network loss.");
                return;
            }

            // Both comparisons ignore case. A changed user or room cancels the stored intent
            // outright instead of leaving it for a later attempt.
            if (!string.Equals(expectedUser, recoveredUser, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(expectedRoom, recoveredRoom, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} discarded because the recovered identity or room changed.");
                CancelConferenceRecoveryIntent("recovered identity or room changed");
                return;
            }

            // CompareExchange moves the flag from 0 to 1 atomically. A non-zero result means
            // another restore holds it, so this call leaves the intent untouched, and that
            // restore's finally block can pick it up.
            if (Interlocked.CompareExchange(ref conferenceRecoveryRestoreInProgress, 1, 0) != 0)
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} was coalesced because another restore is active.");
                return;
            }

            try
            {
                // Off the UI thread, InvokeAsync<Task> yields a DispatcherOperation whose Task is
                // a Task<Task>. Unwrap waits for the core's own task, so exceptions thrown inside
                // the core reach the catch block below.
                if (!Dispatcher.CheckAccess())
                {
                    var dispatcherOperation = Dispatcher.InvokeAsync<Task>(
                        () => RestoreConferenceAfterNetworkRecoveryCoreAsync(
                            networkRecoveryGeneration,
                            reopenWindow,
                            rejoinConference,
                            recoveredRoom),
                        DispatcherPriority.Normal);
                    // ConfigureAwait(false) lets the finally block run on any thread, so that
                    // block touches shared state only through the lock and Interlocked.
                    await dispatcherOperation.Task.Unwrap().ConfigureAwait(false);
                    return;
                }

                // Already on the UI thread, the core is awaited directly. Its own awaits use
                // ConfigureAwait(true), so it stays on the UI thread.
                await RestoreConferenceAfterNetworkRecoveryCoreAsync(
                    networkRecoveryGeneration,
                    reopenWindow,
                    rejoinConference,
                    recoveredRoom);
            }
            catch (Exception ex)
            {
                // A failure anywhere in the core is logged and reported in chat.
                // PostConferenceRecoverySystemMessage can be called from any thread, which matters
                // because this catch may run off the UI thread.
                AppLogger.Error($"Conference recovery {networkRecoveryGeneration} failed.", ex);
                PostConferenceRecoverySystemMessage(
                    "[CAMERA] The room connection recovered, but Camera Conference could not be restored. Open Camera Conference again when ready.");
            }
            finally
            {
                lock (conferenceRecoverySync)
                {
                    // The intent is cleared only while this generation still owns it. If a newer
                    // recovery replaced the generation during the restore, its intent is kept.
                    if (conferenceRecoveryGeneration == networkRecoveryGeneration)
                    {
                        conferenceRecoveryRequested = false;
                        conferenceRecoveryWindowWasOpen = false;
                        conferenceRecoveryWasJoined = false;
                        conferenceRecoveryRoom = string.Empty;
                        conferenceRecoveryUser = string.Empty;
                    }
                }

                // The flag is released only after the intent is cleared, so a new restore cannot
                // start against half-reset fields.
                Interlocked.Exchange(ref conferenceRecoveryRestoreInProgress, 0);

                // A newer recovery that rejoined, and so was coalesced, while this restore ran is
                // started now, so its stored intent is restored rather than left pending. One that
                // has not rejoined yet keeps its intent for its own restore.
                var hasPendingRecovery = false;
                // These defaults are never used unless the lock below finds a pending request.
                var pendingGeneration = networkRecoveryGeneration;
                var pendingUser = string.Empty;
                var pendingRoom = string.Empty;
                lock (conferenceRecoverySync)
                {
                    // A pending recovery is a request that is still requested but belongs to a
                    // different generation than the one just finished.
                    if (conferenceRecoveryRequested && conferenceRecoveryGeneration != networkRecoveryGeneration)
                    {
                        hasPendingRecovery = true;
                        pendingGeneration = conferenceRecoveryGeneration;
                        pendingUser = conferenceRecoveryUser;
                        pendingRoom = conferenceRecoveryRoom;
                    }
                }

                // The follow-up is awaited, so this call's task completes only after it finishes.
                // The follow-up takes its own snapshot and makes its own checks, so it may still
                // skip.
                if (hasPendingRecovery && IsConferenceRecoveryRestoreCurrent(pendingGeneration, pendingRoom))
                {
                    await RestoreConferenceAfterNetworkRecoveryAsync(pendingGeneration, pendingUser, pendingRoom).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Adds a system line to chat from any thread. Blank messages are dropped, and so is
        /// everything once dispatcher shutdown has begun. Off-thread calls are queued at Background
        /// priority and are not awaited.
        /// </summary>
        private void PostConferenceRecoverySystemMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                AddSystemMessage(message);
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Shutdown is checked again inside the queued delegate, because shutdown can begin
                // between queueing and running.
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    AddSystemMessage(message);
                }
            }));
        }

        /// <summary>
        /// Runs on the UI thread and restores the conference "cold": the session is cleaned and
        /// reset, and all media flags are off. The window is reopened and the room rejoined only if
        /// each was true before the loss. A staleness check follows each step that can yield or
        /// change state, so an outdated recovery stops without presenting or joining anything.
        /// </summary>
        private async Task RestoreConferenceAfterNetworkRecoveryCoreAsync(
            int networkRecoveryGeneration,
            bool reopenWindow,
            bool rejoinConference,
            string recoveredRoom)
        {
            if (!IsConferenceRecoveryRestoreCurrent(networkRecoveryGeneration, recoveredRoom))
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} stopped before cleanup because the recovery request is stale.");
                return;
            }

            // Discard any partial session left by the interrupted attempt before the
            // recovery window is shown.
            await cameraConferenceController.SessionController.CleanupPartialStartupAsync().ConfigureAwait(true);

            // The cleanup await may let the user leave or a newer recovery start, so the request
            // is checked again before the session state is touched.
            if (!IsConferenceRecoveryRestoreCurrent(networkRecoveryGeneration, recoveredRoom))
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} stopped after cleanup because the user left or the session changed.");
                return;
            }

            // The session is reset first and then the room is set and every media and call flag
            // turned off. This matches the closing chat message that camera, microphone and screen
            // sharing come back off. A null room is stored as an empty string.
            cameraConferenceController.ResetSessionState();
            cameraConferenceController.Room = recoveredRoom ?? string.Empty;
            cameraConferenceController.CameraOn = false;
            cameraConferenceController.PreviewOn = false;
            cameraConferenceController.MicrophoneOn = false;
            cameraConferenceController.ScreenShareOn = false;
            cameraConferenceController.CallActive = false;

            if (!IsConferenceRecoveryRestoreCurrent(networkRecoveryGeneration, recoveredRoom))
            {
                AppLogger.Info($"Conference recovery {networkRecoveryGeneration} stopped before presentation because the recovery request is stale.");
                return;
            }

            // The window is shown only if it was open before the network loss, and this is
            // independent of whether the conference is rejoined.
            if (reopenWindow)
            {
                ShowCameraConferenceWindow();
            }

            if (rejoinConference)
            {
                // If the request went stale during the join, the room that was just joined is left
                // again, so no outdated membership remains.
                await cameraConferenceController.MediaService.JoinRoomAsync(recoveredRoom).ConfigureAwait(true);

                if (!IsConferenceRecoveryRestoreCurrent(networkRecoveryGeneration, recoveredRoom))
                {
                    AppLogger.Info($"Conference recovery {networkRecoveryGeneration} stopped after conference join because the session changed.");
                    await cameraConferenceController.MediaService.LeaveRoomAsync().ConfigureAwait(true);
                    return;
                }

                // Registers the local user in the recovered room with all three flags false,
                // before the join signal is sent.
                cameraConferenceController.MediaService.UpsertParticipant(
                    username,
                    recoveredRoom,
                    false,
                    false,
                    false);

                await SendCameraConferenceJoinSignalAsync().ConfigureAwait(true);
            }

            // These refreshes run on both paths, joined or not, so rows, tiles and status text
            // reflect the reset session.
            RefreshCameraConferenceParticipantRows();
            RefreshCameraConferenceVideoTiles();
            UpdateCameraConferenceSignalStatusText();
            UpdateCameraConferenceIncomingStatusText();
            AppLogger.Info($"Conference recovery {networkRecoveryGeneration} PASS. windowRestored={reopenWindow} conferenceRejoined={rejoinConference} mediaCold=True room={GetVisibleRoomName(recoveredRoom)}.");
            AddSystemMessage("[CAMERA] Camera Conference recovered with camera, microphone, and screen sharing Off. Turn them on manually when ready.");
        }

        /// <summary>
        /// A restore counts as current only if two groups of checks pass. First, lock-free window
        /// state: no shutdown, the controller exists, the generation still equals
        /// automaticNetworkRecoveryGeneration (read with Volatile.Read to see other threads'
        /// writes), the connection is active, room authority is settled, and the current room
        /// matches. Second, under the lock, the stored intent still names this generation, room and
        /// the current username. For example, once automaticNetworkRecoveryGeneration moves from 5
        /// to 6, a restore for 5 fails its next check.
        /// </summary>
        private bool IsConferenceRecoveryRestoreCurrent(int networkRecoveryGeneration, string expectedRoom)
        {
            if (applicationShutdownStarted
                || cameraConferenceController == null
                || networkRecoveryGeneration != Volatile.Read(ref automaticNetworkRecoveryGeneration)
                || !IsConnectionActive(CurrentConnectionRoomState)
                || !IsRoomAuthoritySettled
                || !string.Equals(roomName, expectedRoom, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            lock (conferenceRecoverySync)
            {
                return conferenceRecoveryRequested
                    && conferenceRecoveryGeneration == networkRecoveryGeneration
                    && string.Equals(conferenceRecoveryRoom, expectedRoom, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(conferenceRecoveryUser, username, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Shortcuts work only in an authenticated session. Modifiers are compared with ==, so the
        /// combination must match exactly: Ctrl+Shift+1 does not open a panel, and only Ctrl plus
        /// Shift exactly triggers the V toggle. Handled = true stops further routing of each
        /// recognised key.
        /// </summary>
        private void HandleProKeyboardShortcut(System.Windows.Input.KeyEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (!HasAuthenticatedApplicationSession())
            {
                return;
            }

            var modifiers = System.Windows.Input.Keyboard.Modifiers;
            if (modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                // Both the top-row digit and the numpad digit map to the same panel.
                if (e.Key == System.Windows.Input.Key.D1 || e.Key == System.Windows.Input.Key.NumPad1)
                {
                    OpenTopLevelPanel(VoiceToolsPanel);
                    e.Handled = true;
                    return;
                }

                if (e.Key == System.Windows.Input.Key.D2 || e.Key == System.Windows.Input.Key.NumPad2)
                {
                    OpenTopLevelPanel(RightSocialPanel);
                    e.Handled = true;
                    return;
                }

                if (e.Key == System.Windows.Input.Key.D3 || e.Key == System.Windows.Input.Key.NumPad3)
                {
                    OpenTopLevelPanel(RoomToolsPanel);
                    e.Handled = true;
                    return;
                }

                if (e.Key == System.Windows.Input.Key.M)
                {
                    // The click handler is invoked directly, with the real button as sender and
                    // fresh event args, so it behaves as a click on that button.
                    MuteVoiceButton_Click(MuteVoiceButton, new System.Windows.RoutedEventArgs());
                    e.Handled = true;
                    return;
                }

                if (e.Key == System.Windows.Input.Key.K)
                {
                    ShowCommandPalette();
                    e.Handled = true;
                    return;
                }
            }

            if (modifiers == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)
                && e.Key == System.Windows.Input.Key.V)
            {
                VoiceToggleButton_Click(VoiceToggleButton, new System.Windows.RoutedEventArgs());
                e.Handled = true;
            }
            }

        /// <summary>
        /// Flips the expander and scrolls it into view. Focus is moved to it only when it ends up
        /// expanded, and both logical and keyboard focus are set.
        /// </summary>
        private void ToggleAndFocusToolExpander(System.Windows.Controls.Expander expander)
        {
            if (expander == null)
            {
                return;
            }

            expander.IsExpanded = !expander.IsExpanded;
            expander.BringIntoView();
            if (expander.IsExpanded)
            {
                expander.Focus();
                System.Windows.Input.Keyboard.Focus(expander);
            }
        }

        /// <summary>
        /// Opens a modal, owner-centred list of labelled actions, with extra entries appended by
        /// AddStage2Commands. Typing filters the list, and Return, double-click or the list's
        /// Return key runs the selected action. ShowDialog blocks until the palette closes.
        /// </summary>
        private void ShowCommandPalette()
        {
            var window = new System.Windows.Window
            {
                Title = "Reapers Chat Zone Command Palette",
                Width = 560,
                Height = 430,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new System.Windows.Media.SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(5, 10, 18))),
                Foreground = System.Windows.Media.Brushes.White
            };

            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(16) };
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var search = new System.Windows.Controls.TextBox { Height = 36, FontSize = 15, Margin = new System.Windows.Thickness(0,0,0,10) };
            System.Windows.Controls.Grid.SetRow(search, 0);
            var list = new System.Windows.Controls.ListBox { FontSize = 14 };
            System.Windows.Controls.Grid.SetRow(list, 1);
            root.Children.Add(search);
            root.Children.Add(list);
            window.Content = root;

            // Each entry pairs a display label (Item1) with the action to run (Item2). The filter
            // and DisplayMemberPath rely on Item1.
            var commands = new System.Collections.Generic.List<System.Tuple<string, System.Action>>
            {
                System.Tuple.Create<string, System.Action>("Open Friends List", () => SocialOpenFriends_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Open Pending Requests", () => SocialPendingRequests_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Add Friend", () => SocialAddFriend_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Open Public Rooms", () => PublicRoomsButton_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Open Private Chat", () => PrivateChatButton_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Open Audio Settings", () => ShowAudioSettingsWindow()),
                System.Tuple.Create<string, System.Action>("Open Theme Library", () => SkinSelectorButton_Click(this, new System.Windows.RoutedEventArgs())),
                System.Tuple.Create<string, System.Action>("Expand Voice Tools", () => OpenTopLevelPanel(VoiceToolsPanel)),
                System.Tuple.Create<string, System.Action>("Expand Social Tools", () => OpenTopLevelPanel(RightSocialPanel)),
                System.Tuple.Create<string, System.Action>("Expand Room Tools", () => OpenTopLevelPanel(RoomToolsPanel))
            };
            AddStage2Commands(commands);

            System.Action refresh = () =>
            {
                var q = (search.Text ?? "").Trim();
                // Matching is a case-insensitive substring test against the label. For example,
                // "friend" matches "Open Friends List" and "Add Friend" but not "Open Public
                // Rooms", and an empty or whitespace query shows every entry.
                list.ItemsSource = commands.Where(c => q.Length == 0 || c.Item1.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                list.DisplayMemberPath = "Item1";
                // The first match is preselected, so Return in the search box runs it without
                // moving to the list.
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            };
            search.TextChanged += (s, e) => refresh();

            System.Action run = () =>
            {
                var tuple = list.SelectedItem as System.Tuple<string, System.Action>;
                if (tuple != null)
                {
                    // The palette is closed before the action runs, so the chosen action does not
                    // run with the palette still showing.
                    window.Close();
                    tuple.Item2();
                }
            };
            search.KeyDown += (s, e) =>
            {
                // Down moves focus into the list and ensures an item is selected, so arrow-key
                // navigation continues there.
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    list.Focus();
                    if (list.SelectedIndex < 0) list.SelectedIndex = 0;
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    run();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    window.Close();
                }
            };
            list.MouseDoubleClick += (s, e) => run();
            list.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return) { run(); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.Escape) window.Close();
            };
            // The list is filled before the window appears. The search box takes focus once the
            // window has loaded.
            refresh();
            window.Loaded += (s, e) => search.Focus();
            window.ShowDialog();
        }

        /// <summary>
        /// Builds one context menu shared by every chat line, holding a reply item and a row of
        /// reaction buttons, and it carries the target ChatLineItem in menu.Tag. A missing or
        /// failing style lookup only logs, and the menu keeps its default style. The hover-bar
        /// click handler is also attached here.
        /// </summary>
        private void ConfigureChatContextMenu()
        {
            if (ChatItemsControl == null)
            {
                return;
            }

            var menu = new System.Windows.Controls.ContextMenu();
            try
            {
                var profMenuStyle = TryFindResource("RczProfessionalContextMenuStyle") as Style;
                if (profMenuStyle != null)
                {
                    menu.Style = profMenuStyle;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConfigureChatContextMenu style lookup failed.", ex);
            }

            ChatItemsControl.PreviewMouseRightButtonDown += (sender, args) =>
            {
                try
                {
                    var dependencyObject = args.OriginalSource as DependencyObject;
                    // ContainerFromElement walks up from the clicked element to its ListBoxItem,
                    // and it gives null for clicks on empty space. Selecting the container keeps
                    // the highlighted line and the menu target the same.
                    var container = ItemsControl.ContainerFromElement(ChatItemsControl, dependencyObject) as ListBoxItem;

                    if (container != null)
                    {
                        container.IsSelected = true;
                        menu.Tag = container.DataContext as ChatLineItem;
                    }
                    else
                    {
                        menu.Tag = null;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Resolving chat reaction target failed.", ex);
                    menu.Tag = null;
                }
            };

            menu.Opened += (sender, args) =>
            {
                // When the right-click resolved no line, the currently selected line becomes the
                // target.
                if (menu.Tag == null)
                {
                    menu.Tag = ChatItemsControl.SelectedItem as ChatLineItem;
                }
            };

            var replyItem = new MenuItem { Header = "↪ Reply to message" };
            replyItem.Click += ChatReplyMenuItem_Click;
            menu.Items.Add(replyItem);

            menu.Items.Add(new Separator());

            var reactionHeader = new TextBlock
            {
                Text = "REACTIONS",
                Margin = new Thickness(8, 4, 8, 2),
                FontSize = 10.5,
                FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor)
            };
            menu.Items.Add(reactionHeader);

            var reactionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 2, 6, 6)
            };

            // The heart includes the U+FE0F variation selector, the same form that
            // IsSupportedReactionEmoji accepts. A heart without it would fail the ordinal check.
            foreach (var emoji in new[] { "👍", "🔥", "💀", "❤\uFE0F", "⚡" })
            {
                var reactionButton = new Button
                {
                    Content = emoji,
                    Tag = emoji,
                    Width = 38,
                    Height = 32,
                    Margin = new Thickness(2),
                    Padding = new Thickness(0),
                    FontSize = 17,
                    ToolTip = $"Toggle {emoji} reaction",
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // Reads the emoji from the button's Tag and the line from menu.Tag. If the same
                // message and emoji already has a pending send, or the emoji is unsupported, the
                // menu just closes. The packet is sent only with a writer and an active
                // connection. The finally block always releases the pair.
                reactionButton.Click += async (sender, args) =>
                {
                    var button = sender as Button;
                    var selectedEmoji = button == null ? null : button.Tag as string;
                    var lineItem = menu.Tag as ChatLineItem;

                    if (lineItem == null || string.IsNullOrWhiteSpace(selectedEmoji))
                    {
                        return;
                    }

                    var messageKey = BuildReactionMessageKey(lineItem);
                    if (!TryBeginReactionOperation(messageKey, selectedEmoji))
                    {
                        menu.IsOpen = false;
                        return;
                    }

                    menu.IsOpen = false;

                    try
                    {
                        if (writer != null && IsConnectionActive(CurrentConnectionRoomState))
                        {
                            // Packet format is REACT|key|emoji, for example "REACT|" + key + "|🔥".
                            await SendCurrentServerPacketAsync("REACT|" + messageKey + "|" + selectedEmoji);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Sending message reaction failed.", ex);
                    }
                    finally
                    {
                        EndReactionOperation(messageKey, selectedEmoji);
                    }
                };

                reactionPanel.Children.Add(reactionButton);
            }

            menu.Items.Add(reactionPanel);

            ChatItemsControl.ContextMenu = menu;
            // Passing true for handledEventsToo makes the handler run even when a child button has
            // already marked the mouse-down as handled.
            ChatItemsControl.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ChatReactionBar_PreviewMouseLeftButtonDown), true);
        }

        /// <summary>
        /// Handles clicks on reaction buttons inside chat lines. It walks up from the clicked
        /// element to the nearest Button and acts only if that button's Tag starts with
        /// "RCZ_REACTION|". The method is async void, so every failure is caught and logged here.
        /// </summary>
        private async void ChatReactionBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject current = e.OriginalSource as DependencyObject;
                Button reactionButton = null;
                while (current != null)
                {
                    reactionButton = current as Button;
                    if (reactionButton != null)
                    {
                        break;
                    }

                    // Content elements are not Visuals: VisualTreeHelper.GetParent throws on them,
                    // so walk the content tree first and fall back to the visual tree otherwise.
                    var contentElement = current as ContentElement;
                    if (contentElement != null)
                    {
                        // If neither the content parent nor the logical parent exists, current
                        // becomes null and the walk ends with no button found.
                        current = ContentOperations.GetParent(contentElement) ?? (contentElement as FrameworkContentElement)?.Parent;
                    }
                    else
                    {
                        current = VisualTreeHelper.GetParent(current);
                    }
                }

                var selectedEmoji = reactionButton == null ? null : reactionButton.Tag as string;
                // Buttons without the prefix return without setting Handled, so ordinary buttons
                // in a chat line keep working.
                if (string.IsNullOrWhiteSpace(selectedEmoji) || !selectedEmoji.StartsWith("RCZ_REACTION|", StringComparison.Ordinal))
                {
                    return;
                }

                // Strips the prefix. For example, a Tag of "RCZ_REACTION|👍" leaves "👍", which must
                // still pass the supported-emoji check in TryBeginReactionOperation.
                selectedEmoji = selectedEmoji.Substring("RCZ_REACTION|".Length);

                var lineItem = reactionButton.DataContext as ChatLineItem;
                if (lineItem == null || string.IsNullOrWhiteSpace(selectedEmoji))
                {
                    return;
                }

                // The event is marked handled and the line selected before any await, so these
                // take effect while the click is still being routed.
                e.Handled = true;
                ChatItemsControl.SelectedItem = lineItem;

                var messageKey = BuildReactionMessageKey(lineItem);
                // Uses the same pending gate as the context-menu buttons, so a send already in
                // flight for this message and emoji from either path blocks a second one.
                if (!TryBeginReactionOperation(messageKey, selectedEmoji))
                {
                    return;
                }

                try
                {
                    if (writer != null && IsConnectionActive(CurrentConnectionRoomState))
                    {
                        await SendCurrentServerPacketAsync("REACT|" + messageKey + "|" + selectedEmoji);
                    }
                }
                finally
                {
                    EndReactionOperation(messageKey, selectedEmoji);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Sending hover-bar message reaction failed.", ex);
            }
        }

        /// <summary>
        /// Adds a text menu item that carries the emoji in its Tag and is wired to
        /// ChatReactionMenuItem_Click. A null menu or blank emoji adds nothing.
        /// </summary>
        private void AddChatReactionMenuItem(System.Windows.Controls.ContextMenu menu, string emoji)
        {
            if (menu == null || string.IsNullOrWhiteSpace(emoji))
            {
                return;
            }

            var item = new System.Windows.Controls.MenuItem
            {
                Header = "Toggle reaction " + emoji,
                Tag = emoji
            };
            item.Click += ChatReactionMenuItem_Click;
            menu.Items.Add(item);
        }

        private void ChatReplyMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var menuItem = sender as System.Windows.Controls.MenuItem;
            // The reply item is added directly to the ContextMenu, so its Parent is that menu, and
            // the target line comes from menu.Tag.
            var menu = menuItem == null ? null : menuItem.Parent as System.Windows.Controls.ContextMenu;
            var lineItem = menu == null ? null : menu.Tag as ChatLineItem;
            if (lineItem == null || string.IsNullOrWhiteSpace(lineItem.SenderName))
            {
                return;
            }

            // The prefix is stored and also replaces whatever is in the input. For example, a
            // sender named N gives "↪ Reply to @N: ", with the caret placed at the end.
            pendingReplyPrefix = "↪ Reply to @" + lineItem.SenderName + ": ";
            MessageInput.Text = pendingReplyPrefix;
            MessageInput.CaretPosition = MessageInput.Document.ContentEnd;
            MessageInput.Focus();
        }

        private void RefreshPrivateChatUnreadBadge()
        {
            RefreshNotificationPresentation();
        }

        /// <summary>
        /// Rejects a blank key or an unsupported emoji, and otherwise records "key|emoji" as
        /// pending. The collection's Add result is returned, so for a set an already-pending pair
        /// yields false and the caller skips the send.
        /// </summary>
        private bool TryBeginReactionOperation(string messageKey, string emoji)
        {
            if (string.IsNullOrWhiteSpace(messageKey) || !IsSupportedReactionEmoji(emoji))
            {
                return false;
            }

            var operationKey = messageKey + "|" + emoji;
            lock (pendingReactionOperations)
            {
                return pendingReactionOperations.Add(operationKey);
            }
        }

        private void EndReactionOperation(string messageKey, string emoji)
        {
            // Builds the same "key|emoji" form as TryBeginReactionOperation, so the pair added
            // there is the one removed. Null parts become empty strings.
            var operationKey = (messageKey ?? string.Empty) + "|" + (emoji ?? string.Empty);
            lock (pendingReactionOperations)
            {
                pendingReactionOperations.Remove(operationKey);
            }
        }

        private static bool IsSupportedReactionEmoji(string emoji)
        {
            // Exact ordinal matches against the five reaction emoji offered in the context menu.
            return string.Equals(emoji, "👍", StringComparison.Ordinal)
                || string.Equals(emoji, "🔥", StringComparison.Ordinal)
                || string.Equals(emoji, "💀", StringComparison.Ordinal)
                || string.Equals(emoji, "❤\uFE0F", StringComparison.Ordinal)
                || string.Equals(emoji, "⚡", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts exactly 32 hexadecimal characters in either case. A 31-character key fails, and
        /// so does a 32-character key containing 'g'.
        /// </summary>
        private static bool IsValidReactionMessageKey(string messageKey)
        {
            if (string.IsNullOrWhiteSpace(messageKey) || messageKey.Length != 32)
            {
                return false;
            }

            for (var i = 0; i < messageKey.Length; i++)
            {
                var c = messageKey[i];
                var isHex = (c >= '0' && c <= '9')
                    || (c >= 'A' && c <= 'F')
                    || (c >= 'a' && c <= 'f');
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the tray icon first and then applies the stored accessibility theme mode.
        /// </summary>
        private void InitializeProFeaturesStage2()
        {
            InitializeSystemTray();
            ApplyAccessibilityTheme(accessibilityThemeMode);
        }

        /// <summary>
        /// Returns at once if the icon already exists, so repeated calls create only one. If icon
        /// extraction fails, the exception is swallowed and the tray entry is created without an
        /// icon. Every menu and double-click action is queued onto the window's Dispatcher. The
        /// unread label is set before the first use.
        /// </summary>
        private void InitializeSystemTray()
        {
            if (proTrayIcon != null) return;

            proTrayIcon = new System.Windows.Forms.NotifyIcon();
            try
            {
                proTrayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch { }
            proTrayIcon.Text = "Reapers Chat Zone";
            proTrayIcon.Visible = true;

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open Reapers Chat Zone", null, (s, e) => this.Dispatcher.BeginInvoke(new Action(RestoreFromTray)));
            trayPrivateMessagesItem = new System.Windows.Forms.ToolStripMenuItem("Private Chats");
            trayPrivateMessagesItem.Click += (s, e) => this.Dispatcher.BeginInvoke(new Action(OpenMostRecentUnreadPrivateChat));
            menu.Items.Add(trayPrivateMessagesItem);
            menu.Items.Add("Friends List", null, (s, e) => this.Dispatcher.BeginInvoke(new Action(() => SocialOpenFriends_Click(this, new System.Windows.RoutedEventArgs()))));
            menu.Items.Add("Settings", null, (s, e) => this.Dispatcher.BeginInvoke(new Action(ShowAudioSettingsWindow)));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // trayExitRequested is set before shutdown is requested, so HandleMinimizeToTray
                // stops hiding the window during exit.
                trayExitRequested = true;
                RequestApplicationShutdown();
            })));

            proTrayIcon.ContextMenuStrip = menu;
            proTrayIcon.DoubleClick += (s, e) => this.Dispatcher.BeginInvoke(new Action(RestoreFromTray));
            RefreshTrayPrivateMessageState();
        }

        /// <summary>
        /// Returns true, meaning the window went to the tray, only when tray minimising is enabled,
        /// no tray exit is in progress, and the window is minimised. The window is then hidden,
        /// removed from the taskbar, and a balloon is shown.
        /// </summary>
        private bool HandleMinimizeToTray()
        {
            if (!minimizeToTrayEnabled || trayExitRequested || WindowState != System.Windows.WindowState.Minimized)
            {
                return false;
            }

            Hide();
            ShowInTaskbar = false;
            ShowTrayNotification("REAPERS CHAT ZONE", "Still running in the system tray.", System.Windows.Forms.ToolTipIcon.Info);
            return true;
        }

        /// <summary>
        /// Reverses the tray hide and brings the window forward. Setting Topmost to true and then
        /// false raises the window above others without leaving it always on top. The private chat
        /// topmost policy is then reapplied.
        /// </summary>
        private void RestoreFromTray()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = System.Windows.WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            SynchronizePrivateChatTopmostPolicy();
        }

        /// <summary>
        /// Does nothing without a visible icon. A null title falls back to a fixed default and a
        /// null message to empty. The same title and message are suppressed when repeated within 4
        /// seconds under the "tray" channel. The balloon is asked to show for 4000 ms, and failures
        /// are only logged.
        /// </summary>
        private void ShowTrayNotification(string title, string message, System.Windows.Forms.ToolTipIcon icon)
        {
            if (proTrayIcon == null || !proTrayIcon.Visible) return;
            var safeTitle = title ?? "Reapers Chat Zone";
            var safeMessage = message ?? string.Empty;
            if (ShouldSuppressRepeatedNotification("tray", safeTitle, safeMessage, TimeSpan.FromSeconds(4)))
            {
                AppLogger.Info($"Suppressed repeated tray notification: {safeTitle}.");
                return;
            }
            try { proTrayIcon.ShowBalloonTip(4000, safeTitle, safeMessage, icon); }
            catch (Exception ex) { AppLogger.Error("ShowTrayNotification failed.", ex); }
        }

        private void RefreshTrayPrivateMessageState()
        {
            if (trayPrivateMessagesItem == null) return;
            // Negative counts clamp to 0. For example, 3 gives "Private Chats (3 unread)", 150
            // gives "Private Chats (99+ unread)", and 0 gives the plain label in regular weight,
            // while any unread count makes it bold.
            var count = Math.Max(0, unreadPrivateMessageCount);
            trayPrivateMessagesItem.Text = count > 0 ? "Private Chats (" + (count > 99 ? "99+" : count.ToString()) + " unread)" : "Private Chats";
            trayPrivateMessagesItem.Font = count > 0 ? new System.Drawing.Font(trayPrivateMessagesItem.Font, System.Drawing.FontStyle.Bold) : new System.Drawing.Font(trayPrivateMessagesItem.Font, System.Drawing.FontStyle.Regular);
        }

        /// <summary>
        /// The icon is hidden before disposal so it leaves the tray, and disposal errors are
        /// ignored. Both fields are cleared, so InitializeSystemTray can build a new icon and
        /// RefreshTrayPrivateMessageState becomes a no-op.
        /// </summary>
        private void DisposeSystemTray()
        {
            if (proTrayIcon == null) return;
            try
            {
                proTrayIcon.Visible = false;
                proTrayIcon.Dispose();
            }
            catch { }
            proTrayIcon = null;
            trayPrivateMessagesItem = null;
        }

        private MainWindow.RoomNotificationProfile GetCurrentRoomNotificationProfile()
        {
            // The trimmed room name is the lookup key, and a blank room uses a fixed default key.
            // A room with no stored profile gets Standard.
            var key = string.IsNullOrWhiteSpace(roomName) ? "Reapers Chat Zone" : roomName.Trim();
            MainWindow.RoomNotificationProfile profile;
            return roomNotificationProfiles.TryGetValue(key, out profile) ? profile : RoomNotificationProfile.Standard;
        }

        /// <summary>
        /// Silent plays nothing and Subtle plays only the hover sound. Every other profile plays
        /// the message sound, and Active also shows a tray balloon when the window is inactive or
        /// minimised.
        /// </summary>
        private void PlayRoomMessageNotification()
        {
            var profile = GetCurrentRoomNotificationProfile();
            if (profile == RoomNotificationProfile.Silent) return;
            if (profile == RoomNotificationProfile.Subtle)
            {
                PlayAppSound("button_hover.wav");
                return;
            }
            PlayMessageSound();
            if (profile == RoomNotificationProfile.Active && (!IsActive || WindowState == System.Windows.WindowState.Minimized))
            {
                ShowTrayNotification("ROOM MESSAGE", "New activity in " + (roomName ?? "the current room") + ".", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
    }
}
