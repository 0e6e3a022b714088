/*
 * Opens, wires and tears down the private chat windows that sit beside the main chat, and routes
 * private messages between those windows and the server connection. A modal setup dialog collects
 * a room name and password, checks sign-in and hands off to the room join. Per-user windows are
 * opened through a coordinator, ConfigurePrivateChatWindow attaches their send, invite, file,
 * camera, block and voice handlers, and HandlePrivateChatWindowClosed removes the camera, invite
 * and voice handlers and drops the registry entry. Outgoing text is cleaned and sent as a
 * "PM|target|message" packet, while incoming packets and server echoes are split on their first
 * two pipes, marshalled onto the UI thread and appended to the matching window. Foreground helpers
 * pull the private window back in front after popups or native dialogs close, using an immediate
 * pass and a deferred idle pass.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System.Security.Cryptography;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Collections.Concurrent;
using System.Windows.Markup;
using System.Runtime.CompilerServices;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using Emoji.Wpf;
using System.Media;
using System.Windows.Media.Animation;
using System.Net.Http;
using ObneBex.Windows;
using System.Net.Sockets;
using System.Windows.Threading;
using ObneBex.Windows.DesignerEditable;
using ObneBex.Services;

namespace ObneBex
{ /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Although it returns a Task, the method completes synchronously: ShowDialog blocks until
        /// the dialog closes, so the async create handler runs inside the dialog's own message
        /// loop. Every path, including failures, returns an already completed task.
        /// </summary>
        private Task ShowPrivateChatSetupWindow()
        {
            try
            {
                // Settings are read from the UI first so the username check below sees what is
                // currently typed, not a stale saved value.
                ReadSettingsFromUi();

                if (string.IsNullOrWhiteSpace(username))
                {
                    PlayErrorSound();
                    RczMessageBox.Show("Enter your username first, then open Private Chat.", "Username Required");
                    return Task.CompletedTask;
                }

                PrivateRoomSetupDesignerWindow setupWindow = new PrivateRoomSetupDesignerWindow
                {
                    Title = "Private Chat Room",
                    Width = 720,
                    Height = 520,
                    MinWidth = 620,
                    MinHeight = 460,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };

                setupWindow.RoomSetupInfoText.Text =
                    "Create a password-protected private chat room. The room stays separate from public chat and only invited users with the password can enter.";
                // Seeds a default room name from the cleaned username, e.g. "user1" becomes "user1
                // Private Room".
                setupWindow.RoomNameTextBox.Text = CleanDisplayText(username) + " Private Room";
                setupWindow.RoomNameTextBox.MaxLength = 64;
                setupWindow.RoomPasswordBox.MaxLength = 128;
                // This flow only takes a name and password, so the invite-only and fight options
                // of the shared designer window are hidden.
                setupWindow.InviteOnlyCheckBox.Visibility = Visibility.Collapsed;
                setupWindow.FightRoomCheckBox.Visibility = Visibility.Collapsed;
                setupWindow.CreateRoomButton.Content = "OPEN PRIVATE";
                setupWindow.SetValidationMessage("Choose a private room name and password, then press Open Private.", false, false);

                // Re-entry guard for the async handler: a second press while the join is still
                // awaiting returns at once. Every failure path resets it to false so the user can
                // correct input and press again.
                bool started = false;

                setupWindow.CreateRequestedAsync += async () =>
                {
                    if (started)
                    {
                        return;
                    }

                    string privateRoomName = CleanDisplayText(setupWindow.RequestedRoomName);
                    string enteredPassword = CleanDisplayText(setupWindow.RequestedPassword);

                    // Public room names are rejected case-insensitively after cleaning, so "LOBBY"
                    // or "general" fail too. started is not yet set here, so the user can simply
                    // edit the name and retry.
                    if (string.Equals(privateRoomName, "Reapers Chat Zone", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(privateRoomName, "Lobby", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(privateRoomName, "Main", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(privateRoomName, "General", StringComparison.OrdinalIgnoreCase))
                    {
                        PlayErrorSound();
                        setupWindow.SetValidationMessage("That name is reserved for a public room. Choose a different private room name.", true, false);
                        setupWindow.RoomNameTextBox.Focus();
                        setupWindow.RoomNameTextBox.SelectAll();
                        return;
                    }

                    started = true;
                    PlayButtonClickSound();
                    setupWindow.SetValidationMessage("Preparing your secure private room…", false, true);

                    try
                    {
                        // An account login is forced only when the user is not a creator name, has
                        // no active connection and has no account login. When a connection is
                        // already active, the existing authenticated session is reused and only a
                        // status line is added.
                        if (!IsCreatorName(username)
                            && !IsConnectionActive(CurrentConnectionRoomState)
                            && !HasActiveAccountLogin())
                        {
                            bool accountReady = await EnsureAccountLoginReady();
                            if (!accountReady)
                            {
                                // Failed sign-in leaves the dialog open and clears the guard so
                                // the same dialog can retry after logging in.
                                started = false;
                                setupWindow.SetValidationMessage("Sign in to your account before opening a private chat room.", true, false);
                                return;
                            }
                        }
                        else if (IsConnectionActive(CurrentConnectionRoomState))
                        {
                            AddClientStatusMessage("Private chat is using the current authenticated session.");
                        }

                        setupWindow.SetValidationMessage("Opening private room…", false, true);
                        // The dialog closes only after the join completes; if the join throws,
                        // control jumps to the catch and the dialog stays open with the error.
                        await JoinPrivateRoomInCurrentWindow(privateRoomName, enteredPassword);
                        setupWindow.Close();
                    }
                    catch (Exception joinEx)
                    {
                        started = false;
                        // The user may have closed the dialog while the join was awaiting, so the
                        // error text is only shown on a dialog that is still loaded and visible;
                        // the failure is logged either way.
                        if (setupWindow.IsLoaded && setupWindow.IsVisible)
                        {
                            setupWindow.SetValidationMessage("Private chat could not be opened: " + joinEx.Message, true, false);
                        }
                        AppLogger.Error("Private chat setup failed while opening room.", joinEx);
                    }
                };

                // Apply the active RCZ skin before the custom private
                // room window becomes visible.
                RczSkinManager.PrepareWindow(setupWindow);

                // Focus and full selection let typing immediately replace the default room name
                // once the window is shown.
                setupWindow.Loaded += (s, e) =>
                {
                    setupWindow.RoomNameTextBox.Focus();
                    setupWindow.RoomNameTextBox.SelectAll();
                };

                setupWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures while building or showing the dialog are reported in the main chat and
                // logged instead of propagating to the caller.
                AddSystemMessage("Private chat setup failed: " + ex.Message);
                AppLogger.Error("ShowPrivateChatSetupWindow failed.", ex);
            }

            return Task.CompletedTask;
        }

        #region Private Message Windows

        /// <summary>
        /// Entry point for showing a per-user private window; activateWindow is passed as false by
        /// the incoming-message and echo handlers so a new message does not steal focus. Names are
        /// cleaned before anything else, and blank names do nothing.
        /// </summary>
        private void OpenPrivateMessageWindow(string targetUser, bool activateWindow = true)
        {
            try
            {
                targetUser = CleanUserDisplayName(targetUser);
                if (string.IsNullOrWhiteSpace(targetUser))
                {
                    return;
                }

                // Rejects names that look like WPF type names, e.g.
                // "System.Windows.Controls.ListBoxItem", which is what appears when a UI element's
                // text is taken instead of the user name.
                if (targetUser.StartsWith("System.Windows.", StringComparison.OrdinalIgnoreCase) ||
                    targetUser.IndexOf(".Controls.", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AppLogger.Warn("Rejected invalid private-chat target produced by UI presentation: " + targetUser);
                    AddSystemMessage("[SYSTEM] Private chat target was invalid. Select the user again.");
                    return;
                }

                // Private Chat window lifetime/reuse/rebinding is owned by
                // PrivateChatWindowCoordinator.
                privateChatWindowCoordinator.OpenOrActivate(targetUser, activateWindow);
            }
            catch (Exception ex)
            {
                // Failures here go to the main chat as a system line and are not logged.
                AddSystemMessage("Private message window failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Attaches the main window's handlers to a newly created or reused private window and
        /// requests the avatars of both the peer and the local user. Camera and invite handlers are
        /// removed before being added, so repeated configuration of the same window leaves one
        /// subscription for each.
        /// </summary>
        private void ConfigurePrivateChatWindow(string targetUser, PrivateChatRuntimeWindow privateWin)
        {
            MakePrivateWindowIndependent(privateWin);
            CloseMainTransientUiForPrivateChat();
            RequestProfileAvatarIfNeeded(targetUser, false);
            RequestProfileAvatarIfNeeded(username, false);

            // Do not close or dock the main chat window when a private chat opens.

            privateWin.PrivateCameraRequested -= OpenPrivateCallSuite;
            privateWin.PrivateCameraRequested += OpenPrivateCallSuite;

            privateWin.SendRequested += SendPrivateMessageFromPrivateWindow;
            privateWin.PrivateInviteRequested -= HandlePrivateSessionInviteRequested;
            privateWin.PrivateInviteRequested += HandlePrivateSessionInviteRequested;
            privateWin.PrivateFileShareRequested += ShareFileOrImageToPrivateTarget;

            // A block toggle updates the local blocked set, saves settings and refreshes the
            // friends lists before the BLOCK or UNBLOCK command is awaited, so local state already
            // reflects the choice when the server call starts.
            privateWin.BlockStateChanged += async (blockedUser, isBlocked) =>
            {
                // Blank names after cleaning are ignored, so nothing is saved or sent for them.
                blockedUser = CleanUserDisplayName(blockedUser);
                if (string.IsNullOrWhiteSpace(blockedUser))
                {
                    return;
                }

                if (isBlocked)
                {
                    blockedUserNames.Add(blockedUser);
                }
                else
                {
                    blockedUserNames.Remove(blockedUser);
                }
                SaveSettings();
                RefreshFriendsWindowLists();
                await SendFriendCommand(isBlocked ? "BLOCK" : "UNBLOCK", blockedUser);
            };

            // Voice wiring comes last; its four voice events are removed again together with the
            // camera and invite handlers when the window closes.
            WirePrivateVoiceEvents(privateWin, targetUser);
        }

        /// <summary>
        /// Main Chat stays independent when Private Chat opens, but popup-style menus and
        /// overlapping picker surfaces must not linger behind the newly foregrounded private window.
        /// </summary>
        private void CloseMainTransientUiForPrivateChat()
        {
            // Failures are logged rather than thrown, so the activation and foreground paths that
            // call this keep going. Each popup is skipped when its field is null.
            try
            {
                if (AttachmentDockPopup != null)
                {
                    AttachmentDockPopup.IsOpen = false;
                }

                if (SocialMenuPopup != null)
                {
                    SocialMenuPopup.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Closing Main Chat transient UI for Private Chat failed.", ex);
            }
        }

        /// <summary>
        /// Private Chat owns the workflow the user just invoked. When Attach, topmost
        /// native pickers, emoji/GIF popups, or the custom shared media/emoji surface close,
        /// bring the Private Chat window forward immediately so Main Chat cannot remain
        /// selected or visually in front. The second deferred pass handles native common
        /// dialogs, which can return focus after the initial action resumes.
        /// </summary>
        private void RestorePrivateChatForegroundNow(PrivateChatRuntimeWindow privateWindow, string reason)
        {
            if (privateWindow == null || privateWindow.Dispatcher == null)
            {
                return;
            }

            try
            {
                // When called from another thread, the method re-queues itself on the window's
                // dispatcher at Send priority, the highest queued priority, unless that dispatcher
                // is already shutting down, and then returns without doing any work here.
                if (!privateWindow.Dispatcher.CheckAccess())
                {
                    if (!privateWindow.Dispatcher.HasShutdownStarted &&
                        !privateWindow.Dispatcher.HasShutdownFinished)
                    {
                        privateWindow.Dispatcher.BeginInvoke(
                            DispatcherPriority.Send,
                            new Action<PrivateChatRuntimeWindow, string>(RestorePrivateChatForegroundNow),
                            privateWindow,
                            reason);
                    }
                    return;
                }

                // Main chat popups are closed even when the private window turns out to be hidden
                // below.
                CloseMainTransientUiForPrivateChat();

                // A window that is not loaded or not visible is not activated; only the popup
                // cleanup above applies to it.
                if (!privateWindow.IsLoaded || !privateWindow.IsVisible)
                {
                    return;
                }

                if (privateWindow.WindowState == WindowState.Minimized)
                {
                    privateWindow.WindowState = WindowState.Normal;
                }

                // The compatibility topmost value is computed and applied before activation, so
                // the fallback pulse below returns Topmost to this same value.
                bool restoreTopmost = IsPrivateChatTopmostCompatibilityRequired();
                privateWindow.SetMainWindowTopmostCompatibility(restoreTopmost);

                bool activated = privateWindow.Activate();
                if (!activated || !privateWindow.IsActive)
                {
                    // Some natively modal dialogs suppress a direct SetForegroundWindow
                    // call at the instant they close. The brief explicit topmost pulse
                    // is the WPF-native way to force z-order/activation, then it is
                    // returned to the user's preference immediately.
                    privateWindow.Topmost = true;
                    privateWindow.Activate();
                    privateWindow.Topmost = restoreTopmost;
                }

                // Keyboard focus is set after activation so typing goes to the private window.
                privateWindow.Focus();
                AppLogger.Info(
                    "Private Chat foreground restored" +
                    (string.IsNullOrWhiteSpace(reason)
                        ? "."
                        : " after " + reason + "."));
            }
            catch (InvalidOperationException)
            {
                // The user or Windows closed the window while a restore was queued.
            }
            catch (Exception ex)
            {
                AppLogger.Error("Restoring Private Chat foreground immediately failed.", ex);
            }
        }

        /// <summary>
        /// Runs the restore twice: once now, and once queued at ContextIdle, which runs only after
        /// higher-priority dispatcher work such as input and rendering is done. The differing
        /// reason strings show in the log which pass ran.
        /// </summary>
        private void RestorePrivateChatForeground(PrivateChatRuntimeWindow privateWindow)
        {
            if (privateWindow == null || privateWindow.Dispatcher == null)
            {
                return;
            }

            RestorePrivateChatForegroundNow(privateWindow, "private action completion");

            try
            {
                // The deferred pass is what catches native common dialogs that hand focus back
                // late, after the immediate pass has already run.
                privateWindow.Dispatcher.BeginInvoke(
                    DispatcherPriority.ContextIdle,
                    new Action(() => RestorePrivateChatForegroundNow(privateWindow, "native dialog cleanup")));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Scheduling Private Chat foreground restore failed.", ex);
            }
        }

        /// <summary>
        /// Activation is the point where unread state is cleared, passive voice receive is armed
        /// and the voice label is resynced for this window.
        /// </summary>
        private void HandlePrivateChatWindowActivated(string targetUser, PrivateChatRuntimeWindow window)
        {
            try
            {
                CloseMainTransientUiForPrivateChat();

                targetUser = CleanUserDisplayName(targetUser);

                // The visible Unread state belongs to Private Chat. Window activation is the
                // acknowledgement/clear point.
                MarkPrivateChatRead(targetUser);

                // Private Voice receive must be armed before inbound RTP packets are needed.
                ArmPassivePrivateVoiceReceive(targetUser, window);

                // Reapply active private voice to the exact window the user opened if this is still the voice target.
                if (privateVoiceTargetCoordinator.Matches(targetUser))
                {
                    // Rebinding makes the voice coordinator point at this exact window, so later
                    // voice state updates reach the window the user is looking at.
                    privateVoiceTargetCoordinator.RebindIfTarget(targetUser, window);

                    // Label choice: hands-free wins over push-to-talk, e.g. hands-free off with
                    // push-to-talk held gives "PRIVATE VOICE: TALKING", and neither gives "PRIVATE
                    // VOICE: READY".
                    ApplyPrivateVoiceStateToWindow(
                        window,
                        privateHandsFreeEnabled
                            ? "PRIVATE VOICE: HANDS FREE"
                            : privatePushToTalkHeld
                                ? "PRIVATE VOICE: TALKING"
                                : "PRIVATE VOICE: READY"
                    );
                }
                else
                {
                    // Windows that are not the current voice target are shown as voice off; only
                    // this branch checks the window for null.
                    if (window != null)
                    {
                        window.SetPrivateVoiceState(false, false, false, "PRIVATE VOICE: OFF");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateChatWindowActivated failed.", ex);
            }
        }

        /// <summary>
        /// Reverses the window's wiring in order: unsubscribe events, detach any multi-user
        /// session, disarm passive receive, ask the coordinator whether main voice UI should
        /// return, remove the registry entry, and only then stop private voice.
        /// </summary>
        private void HandlePrivateChatWindowClosed(string targetUser, PrivateChatRuntimeWindow window)
        {
            try
            {
                targetUser = CleanUserDisplayName(targetUser);

                if (window != null)
                {
                    window.PrivateVoiceStartRequested -= StartPrivateVoiceForUser;
                    window.PrivateVoiceStopRequested -= StopPrivateVoiceForUser;
                    window.PrivateHandsFreeChanged -= MainPrivateHandsFreeChanged;
                    window.PrivatePushToTalkChanged -= MainPrivatePushToTalkChanged;
                    window.PrivateCameraRequested -= OpenPrivateCallSuite;
                    window.PrivateInviteRequested -= HandlePrivateSessionInviteRequested;
                }
                // Called even when window is null; the session detach receives the same reference.
                DetachPrivateSessionWindow(window);

                // If the passive receive listener belongs to this closing window, stop it.
                DisarmPassivePrivateVoiceReceive(targetUser, window);

                // privateVoiceTargetCoordinator owns the active Private Voice
                // target/window mapping and decides whether main voice UI should
                // be restored.
                bool shouldRestoreMainVoiceUi = privateVoiceTargetCoordinator.DetachWindow(targetUser, window);

                // Remove this target from the Private Chat window registry.
                privateChatWindows.Remove(targetUser);

                // Private voice is stopped only when the coordinator reports that this window held
                // the active voice target and voice is still enabled.
                if (shouldRestoreMainVoiceUi)
                {
                    if (privateVoiceEnabled)
                    {
                        StopPrivateVoice();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateChatWindowClosed failed.", ex);
            }
        }

        /// <summary>
        /// Chooses the send route for a message typed in a private window. A window with a private
        /// session of three or more members sends to the session; a session with fewer members,
        /// e.g. just the local user and the peer, is treated as stale, detached and cleared, and
        /// the message falls through to a direct 1-to-1 send without main chat feedback.
        /// </summary>
        private Task<bool> SendPrivateMessageFromPrivateWindow(string targetUser, string message)
        {
            string cleanTargetUser = CleanUserDisplayName(targetUser);

            PrivateChatRuntimeWindow targetWindow;
            if (privateChatWindows.TryGetValue(cleanTargetUser, out targetWindow) &&
                targetWindow != null &&
                targetWindow.HasPrivateSession)
            {
                List<string> sessionMembers = targetWindow.GetPrivateSessionMembersSnapshot();
                if (sessionMembers != null && sessionMembers.Count >= 3)
                {
                    AppLogger.Info("Private message send route: multi-user session. Target=" + cleanTargetUser + "; Members=" + sessionMembers.Count + ".");
                    return SendPrivateSessionMessageAsync(targetWindow, message);
                }

                AppLogger.Warn("Private message send route self-healed stale two-user session state. Target=" + cleanTargetUser + "; Session=" + targetWindow.PrivateSessionId + ".");
                DetachPrivateSessionWindow(targetWindow);
                targetWindow.ClearPrivateSessionState(string.Empty);
            }

            AppLogger.Info("Private message send route: direct 1-to-1. Target=" + cleanTargetUser + ".");
            return SendPrivateMessageCore(cleanTargetUser, message, false);
        }

        /// <summary>
        /// Main chat path into the same send code, with errors shown as system lines in the main
        /// chat.
        /// </summary>
        private Task<bool> SendPrivateMessage(string targetUser, string message)
        {
            return SendPrivateMessageCore(targetUser, message, true);
        }

        /// <summary>
        /// Returns true once the packet is handed to the server, not when it is delivered. Blank
        /// target or message, an inactive connection or a null writer return false before anything
        /// is sent.
        /// </summary>
        private async Task<bool> SendPrivateMessageCore(string targetUser, string message, bool allowMainWindowFeedback)
        {
            try
            {
                PlayButtonClickSound();

                targetUser = CleanNetworkText(targetUser);
                // Message cleaning removes pipes, so the message cannot add fields to the
                // pipe-separated packet.
                message = CleanPrivateMessageText(message);

                if (string.IsNullOrWhiteSpace(targetUser))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    return false;
                }

                // When feedback to the main chat is not allowed, the rejection is only logged, so
                // the private window caller gets a bare false.
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    if (allowMainWindowFeedback)
                    {
                        AddSystemMessage("You are not connected.");
                    }
                    else
                    {
                        AppLogger.Warn("Private message send rejected because the chat connection is not active.");
                    }

                    return false;
                }

                // Example: target "user2" with message "hi | there\n" is cleaned to "hi there" and
                // sent as "PM|user2|hi there".
                await SendCurrentServerPacketAsync("PM|" + targetUser + "|" + message);
                AppLogger.Info("Direct private message submitted to server. Target=" + targetUser + ".");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure plays the error sound and is logged; the main chat message depends
                // on allowMainWindowFeedback.
                PlayErrorSound();
                AppLogger.Error("Private message send failed.", ex);

                if (allowMainWindowFeedback)
                {
                    AddSystemMessage("Private message failed: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Shows a server rejection of a private message, marshalled onto the UI thread at DataBind
        /// priority. Blank server text falls back to a fixed message; otherwise it is cleaned for
        /// display.
        /// </summary>
        private void ReportPrivateMessageProtocolError(string serverMessage)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.DataBind,
                    new Action<string>(ReportPrivateMessageProtocolError),
                    serverMessage);
                return;
            }

            string cleanError = string.IsNullOrWhiteSpace(serverMessage)
                ? "Private message was rejected by the server."
                : CleanReceivedPrivateMessageText(serverMessage);

            PrivateChatRuntimeWindow openPrivateWindow = null;

            // lastActivePrivateChatWindow is read under privateWindowLifetimeSync, while
            // AddMessage runs after the lock is released. Only a visible, non-minimized window is
            // chosen; otherwise the error goes to the main chat.
            lock (privateWindowLifetimeSync)
            {
                if (lastActivePrivateChatWindow != null &&
                    lastActivePrivateChatWindow.IsVisible &&
                    lastActivePrivateChatWindow.WindowState != WindowState.Minimized)
                {
                    openPrivateWindow = lastActivePrivateChatWindow;
                }
            }

            if (openPrivateWindow != null)
            {
                openPrivateWindow.AddMessage("[SYSTEM] Private message error: " + cleanError);
                AppLogger.Warn("PRIVATE MESSAGE ERROR: " + cleanError);
                return;
            }

            AddSystemMessage("Private message error: " + cleanError);
        }

        /// <summary>
        /// Handles an incoming private message packet on the UI thread. The split allows at most
        /// three parts, so pipes inside the text survive, e.g. "X|user2|a|b" gives sender "user2"
        /// and text "a|b"; packets with fewer than three parts are dropped silently.
        /// </summary>
        private void HandleIncomingPrivateMessage(string line)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.DataBind,
                    new Action<string>(HandleIncomingPrivateMessage),
                    line);
                return;
            }

            try
            {
                string[] parts = line.Split(new[] { '|' }, 3);
                if (parts.Length < 3)
                {
                    return;
                }

                string sender = CleanUserDisplayName(parts[1]);
                string text = CleanReceivedPrivateMessageText(parts[2]);

                if (string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(text))
                {
                    AppLogger.Warn("Ignored malformed incoming private-message packet.");
                    return;
                }

                // Camera conference alerts arrive as private messages; when the alert handler
                // consumes one, no sound, window or notification follows.
                if (HandleCameraConferenceAlertPrivateMessage(sender, text))
                {
                    return;
                }

                PlayPrivateMessageSound();

                PrivateChatRuntimeWindow existingWindow = null;
                // Window state is captured before opening, because opening can create or show the
                // window and would then make every message look like it arrived in an already open
                // chat.
                bool hadOpenWindowBeforeOpen = privateChatWindows.TryGetValue(sender, out existingWindow) &&
                                               existingWindow != null &&
                                               existingWindow.IsVisible &&
                                               existingWindow.WindowState != WindowState.Minimized;

                // Passing false opens or reuses the window without activating it, so an incoming
                // message does not take focus.
                OpenPrivateMessageWindow(sender, false);

                // The lookup is guarded because the open call can return early or fail without
                // registering a window, in which case the message is not shown.
                if (privateChatWindows.ContainsKey(sender))
                {
                    privateChatWindows[sender].AddMessage(GetAdminDisplayName(sender) + ": " + text);
                }

                // Unread marking and the notification apply only when the chat was not already
                // open and in view; activation later clears the unread state.
                if (!hadOpenWindowBeforeOpen)
                {
                    MarkPrivateChatUnread(sender);
                }

                if (!hadOpenWindowBeforeOpen)
                {
                    ShowPrivateMessagePlatinumNotification(sender, text);
                }

                AppLogger.Info("Private message received from " + sender + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleIncomingPrivateMessage failed.", ex);
            }
        }

        /// <summary>
        /// Handles the server's echo of a message the local user sent, using the same three-part
        /// split as incoming messages, and shows it under the local display name.
        /// </summary>
        private void HandleOutgoingPrivateMessageEcho(string line)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.DataBind,
                    new Action<string>(HandleOutgoingPrivateMessageEcho),
                    line);
                return;
            }

            try
            {
                string[] parts = line.Split(new[] { '|' }, 3);
                if (parts.Length < 3)
                {
                    return;
                }

                string target = CleanUserDisplayName(parts[1]);
                string text = CleanReceivedPrivateMessageText(parts[2]);

                if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(text))
                {
                    AppLogger.Warn("Ignored malformed outgoing private-message echo.");
                    return;
                }

                // Received text keeps its pipes, so a camera alert echo still begins with "[CAMERA
                // ALERT]|" and goes to the camera conference history instead of a chat window.
                if (!string.IsNullOrWhiteSpace(text) &&
                    text.StartsWith("[CAMERA ALERT]|", StringComparison.OrdinalIgnoreCase))
                {
                    AddCameraConferenceHistory("PM fallback echo to " + target);
                    return;
                }

                OpenPrivateMessageWindow(target, false);

                if (privateChatWindows.ContainsKey(target))
                {
                    privateChatWindows[target].AddMessage(GetLocalChatDisplayName() + ": " + text);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleOutgoingPrivateMessageEcho failed.", ex);
            }
        }

        /// <summary>
        /// Display cleaning for server text: CR, LF and tab become spaces, the ends are trimmed and
        /// runs of spaces collapse. Pipes are kept, unlike the outgoing cleaner. Null becomes
        /// empty, e.g. "a\r\n\tb" becomes "a   b" and then "a b".
        /// </summary>
        private string CleanReceivedPrivateMessageText(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\t", " ");
            value = value.Trim();

            // A single Replace pass only halves runs of spaces, so it repeats until none remain,
            // e.g. four spaces become two, then one.
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }

        /// <summary>
        /// Outgoing cleaning; like the received cleaner, except that pipes are also turned into
        /// spaces because the pipe separates the fields of the "PM|target|message" packet.
        /// </summary>
        private string CleanPrivateMessageText(string value)
        {
            if (value == null)
            {
                return "";
            }

            value = value.Replace("|", " ");
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\t", " ");
            value = value.Trim();

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }

        /// <summary>
        /// Brings every registered private window back to normal, shown and activated after the
        /// main window is minimized, so they are not hidden with it; the last one handled ends up
        /// activated.
        /// </summary>
        private void KeepPrivateChatsVisibleAfterMainMinimize()
        {
            try
            {
                // Non-null windows are copied into a list first, so the loop does not enumerate
                // the registry while windows are being shown and activated.
                List<PrivateChatRuntimeWindow> windowsToKeepVisible = new List<PrivateChatRuntimeWindow>();
                foreach (KeyValuePair<string, PrivateChatRuntimeWindow> entry in privateChatWindows)
                {
                    if (entry.Value != null)
                    {
                        windowsToKeepVisible.Add(entry.Value);
                    }
                }

                for (int i = 0; i < windowsToKeepVisible.Count; i++)
                {
                    // Each window has its own try, so one failing window is logged and the rest
                    // are still restored.
                    try
                    {
                        MakePrivateWindowIndependent(windowsToKeepVisible[i]);

                        if (windowsToKeepVisible[i].WindowState == WindowState.Minimized)
                        {
                            windowsToKeepVisible[i].WindowState = WindowState.Normal;
                        }

                        windowsToKeepVisible[i].Show();
                        windowsToKeepVisible[i].Activate();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("KeepPrivateChatsVisibleAfterMainMinimize failed.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("KeepPrivateChatsVisibleAfterMainMinimize failed.", ex);
            }
        }

        /// <summary>
        /// Opens the participant picker for turning a private chat into a multi-user session. A
        /// null source window or a blank cleaned name does nothing.
        /// </summary>
        private void HandlePrivateSessionInviteRequested(string targetUser, PrivateChatRuntimeWindow sourceWindow)
        {
            try
            {
                targetUser = CleanUserDisplayName(targetUser);
                if (sourceWindow == null || string.IsNullOrWhiteSpace(targetUser))
                {
                    return;
                }

                // Inviting needs an active connection, a writer, and either an authenticated
                // application session or an account login; otherwise the reason is written into
                // the source window and no picker opens.
                if (!IsConnectionActive(CurrentConnectionRoomState) ||
                    writer == null ||
                    (!HasAuthenticatedApplicationSession() && !HasActiveAccountLogin()))
                {
                    sourceWindow.AddMessage("[SYSTEM] Sign in to an RCZ account before inviting participants.");
                    return;
                }

                OpenPrivateSessionInvitePicker(targetUser, sourceWindow);
            }
            catch (Exception ex)
            {
                // Picker failures are logged and reported inside the source window, not in the
                // main chat.
                AppLogger.Error("HandlePrivateSessionInviteRequested failed.", ex);
                if (sourceWindow != null)
                {
                    sourceWindow.AddMessage("[SYSTEM] The participant invite window could not be opened.");
                }
            }
        }

        #endregion
    }
}
