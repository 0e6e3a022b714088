/*
 * Drives a private chat window's voice controls and its session participant panel. The voice state
 * sits in shared fields (privateVoiceOn, privateHandsFree, privatePushHeld and the mouse/keyboard
 * session flags). Outside code sets these through SetPrivateVoiceState, and the click, check and
 * press handlers report user changes back through the PrivateHandsFreeChanged,
 * PrivatePushToTalkChanged and start/stop events. Every push-to-talk release path runs through
 * ForceReleasePrivatePushToTalk, and a 40 ms watchdog from InitializePrivatePushToTalkSafety
 * catches releases that raise no event. The second half keeps a case-insensitive, de-duplicated
 * member list and redraws the participants panel and headers between direct and multi-user modes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : ObneBex.Windows.DesignerEditable.PrivateChatWindow
    {
#region ============================================================================
        // PRIVATE VOICE: BUTTON STATUS + PUSH-TO-TALK CONTROLS
        // ============================================================================
        public void SetPrivateVoiceState(bool enabled, bool handsFree, bool pushHeld, string statusText)
        {
            // Applies a voice state handed in from outside. The three fields are stored first so
            // the control updates below read the new values; when voice is off, hands-free and
            // push are cleared again further down.
            try
            {
                privateVoiceOn = enabled;
                privateHandsFree = handsFree;
                privatePushHeld = pushHeld;

                if (privateVoiceStatusText != null)
                {
                    // Blank or whitespace status text falls back to a default. For example,
                    // (enabled: true, statusText: "") shows "PRIVATE VOICE: ON".
                    privateVoiceStatusText.Text =
                        string.IsNullOrWhiteSpace(statusText)
                            ? (enabled ? "PRIVATE VOICE: ON" : "PRIVATE VOICE: OFF")
                            : statusText;
                    privateVoiceStatusText.Foreground =
                        new SolidColorBrush(
                            enabled
                                ? RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(0, 255, 170))
                                : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(120, 190, 255)));
                }

                // Setting IsChecked in code raises Checked/Unchecked. While this flag is true, the
                // hands-free Checked/Unchecked handlers return at once, so syncing the boxes does
                // not echo a change event back out.
                suppressPrivateVoiceCheckEvents = true;

                if (privateHandsFreeCheckBox != null)
                {
                    privateHandsFreeCheckBox.IsChecked = privateHandsFree;
                    privateHandsFreeCheckBox.IsEnabled = true;
                }

                if (handsFreeCheckBox != null)
                {
                    handsFreeCheckBox.IsChecked = privateHandsFree;
                    handsFreeCheckBox.IsEnabled = true;
                }

                if (pushToTalkCheckBox != null)
                {
                    pushToTalkCheckBox.IsChecked = privatePushHeld;
                    // Only the push-to-talk box depends on voice being on; both hands-free boxes
                    // stay enabled whatever the state.
                    pushToTalkCheckBox.IsEnabled = enabled;
                }

                suppressPrivateVoiceCheckEvents = false;

                if (privateVoiceButton != null)
                {
                    // The caption names the action a click will take, so an active session shows
                    // "VOICE OFF".
                    privateVoiceButton.Content = enabled ? "VOICE OFF" : "VOICE ON";
                    privateVoiceButton.ToolTip = enabled
                        ? "Stop authenticated private voice"
                        : "Start authenticated private voice";
                    RczSkinManager.ApplyUnifiedButtonTone(privateVoiceButton, enabled ? RczButtonTone.Primary : RczButtonTone.Secondary);
                    privateVoiceButton.IsEnabled = true;
                    privateVoiceButton.IsHitTestVisible = true;
                }

                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.Content = pushHeld ? "TALKING" : "PUSH TO TALK";
                    RczSkinManager.ApplyUnifiedButtonTone(privatePushToTalkButton, pushHeld ? RczButtonTone.Primary : RczButtonTone.Secondary);
                    privatePushToTalkButton.IsEnabled = enabled;
                }

                // With voice off, both modes are forced off and the outgoing and incoming meters
                // drop to zero. This overrides any handsFree or pushHeld value passed in.
                if (!enabled)
                {
                    privateHandsFree = false;
                    privatePushHeld = false;

                    if (privateHandsFreeCheckBox != null)
                        privateHandsFreeCheckBox.IsChecked = false;

                    if (handsFreeCheckBox != null)
                        handsFreeCheckBox.IsChecked = false;

                    if (pushToTalkCheckBox != null)
                        pushToTalkCheckBox.IsChecked = false;

                    SetPrivateVoiceMeter(0);
                    SetPrivateIncomingVoiceMeter(0);
                }

                EnsurePrivateVoiceControlWiring();
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateVoiceState failed.", ex);
                // The flag is cleared here too, so an exception partway through cannot leave later
                // check events ignored for good.
                suppressPrivateVoiceCheckEvents = false;
            }
        }

        /// <summary>
        /// Handles a click on either hands-free box. The new value comes from the clicked box, or,
        /// if the sender is not a CheckBox, from inverting the current flag. Both hands-free boxes
        /// are then set to mirror it. Push-to-talk always ends up unchecked and its button idle,
        /// whichever way hands-free went.
        /// </summary>
        private void HandsFreePrivateVoiceCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (suppressPrivateVoiceCheckEvents)
                    return;

                CheckBox checkBox = sender as CheckBox;
                bool value =
                    checkBox != null
                        ? checkBox.IsChecked == true
                        : !privateHandsFree;

                // Releasing first means PrivatePushToTalkChanged(false) is raised before
                // PrivateHandsFreeChanged(true), so listeners never see both modes active at once.
                if (value)
                {
                    ForceReleasePrivatePushToTalk("switching private voice to hands free");
                }

                privateHandsFree = value;

                if (checkBox != null)
                {
                    checkBox.IsEnabled = true;
                    checkBox.IsHitTestVisible = true;
                    checkBox.IsChecked = value;
                }

                if (privateHandsFreeCheckBox != null)
                {
                    privateHandsFreeCheckBox.IsEnabled = true;
                    privateHandsFreeCheckBox.IsHitTestVisible = true;
                    privateHandsFreeCheckBox.IsChecked = value;
                }

                if (handsFreeCheckBox != null)
                {
                    handsFreeCheckBox.IsEnabled = true;
                    handsFreeCheckBox.IsHitTestVisible = true;
                    handsFreeCheckBox.IsChecked = value;
                }

                if (pushToTalkCheckBox != null)
                    pushToTalkCheckBox.IsChecked = false;

                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.Content = "PUSH TO TALK";
                    RczSkinManager.ApplyUnifiedButtonTone(privatePushToTalkButton, RczButtonTone.Secondary);
                }

                PrivateHandsFreeChanged?.Invoke(targetUser, value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandsFreePrivateVoiceCheckBox_Click failed.", ex);
            }
        }

        /// <summary>
        /// The check box latches push-to-talk: each click flips privatePushHeld, unlike the button,
        /// which transmits only while held. No mouse or keyboard session flag is set and the
        /// watchdog is not started. This latched state is cleared by the window-wide mouse-up and
        /// Space key-up handlers, or by a second click here.
        /// </summary>
        private void PushToTalkPrivateCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!privateVoiceOn)
                return;

            privatePushHeld = !privatePushHeld;

            if (privatePushHeld)
            {
                privateHandsFree = false;

                if (privateHandsFreeCheckBox != null)
                    privateHandsFreeCheckBox.IsChecked = false;

                if (handsFreeCheckBox != null)
                    handsFreeCheckBox.IsChecked = false;
            }

            if (privatePushToTalkButton != null)
            {
                privatePushToTalkButton.Content = privatePushHeld ? "TALKING" : "PUSH TO TALK";
                RczSkinManager.ApplyUnifiedButtonTone(privatePushToTalkButton, privatePushHeld ? RczButtonTone.Primary : RczButtonTone.Secondary);
            }

            // Overwrites the box's own toggled value with the flag, so box and flag cannot drift
            // apart.
            if (pushToTalkCheckBox != null)
                pushToTalkCheckBox.IsChecked = privatePushHeld;

            PrivatePushToTalkChanged?.Invoke(targetUser, privatePushHeld);
        }

        /// <summary>
        /// Only raises the request events; privateVoiceOn changes later, when outside code calls
        /// SetPrivateVoiceState. The start request passes this window along with the target user.
        /// </summary>
        private void PrivateVoiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!privateVoiceOn)
            {
                PrivateVoiceStartRequested?.Invoke(targetUser, this);
                return;
            }

            PrivateVoiceStopRequested?.Invoke(targetUser);
        }

        /// <summary>
        /// A user checking hands-free drops any open push-to-talk before announcing the mode
        /// change.
        /// </summary>
        private void PrivateHandsFreeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (suppressPrivateVoiceCheckEvents)
                return;

            ForceReleasePrivatePushToTalk("private hands free checked");

            privateHandsFree = true;
            PrivateHandsFreeChanged?.Invoke(targetUser, true);
        }

        /// <summary>
        /// Zeroes the outgoing meter. The ready prompt is shown only while voice is on, so a
        /// stopped session keeps its off text.
        /// </summary>
        private void PrivateHandsFreeCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (suppressPrivateVoiceCheckEvents)
                return;

            privateHandsFree = false;
            SetPrivateVoiceMeter(0);

            if (privateVoiceOn)
            {
                SetPrivateVoiceTransportStatus("PRIVATE VOICE: READY / HOLD PTT", false);
            }

            PrivateHandsFreeChanged?.Invoke(targetUser, false);
        }

        /// <summary>
        /// Win32 GetAsyncKeyState sets the high bit (0x8000) while the key or button is physically
        /// down. This probe reads the device directly and does not depend on which window has
        /// focus.
        /// </summary>
        private static bool IsPrivateVoiceNativeKeyDown(int virtualKey)
        {
            try
            {
                return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
            }
            catch
            {
                // Fall back to WPF state only when the native probe is unavailable.
                return false;
            }
        }

        /// <summary>
        /// The timer is created only once, but the handler registrations below are not guarded, so
        /// each call adds another set. Send is the highest dispatcher priority, so ticks are not
        /// held back behind ordinary UI work.
        /// </summary>
        private void InitializePrivatePushToTalkSafety()
        {
            if (privatePushToTalkSafetyTimer == null)
            {
                privatePushToTalkSafetyTimer = new DispatcherTimer(DispatcherPriority.Send);
                privatePushToTalkSafetyTimer.Interval = TimeSpan.FromMilliseconds(40);
                privatePushToTalkSafetyTimer.Tick += PrivatePushToTalkSafetyTimer_Tick;
            }

            // Passing true for handledEventsToo makes these window-level handlers run even after
            // another handler has marked the event handled.
            AddHandler(Mouse.PreviewMouseUpEvent,
                new MouseButtonEventHandler(PrivateWindow_GlobalPreviewMouseUp),
                true);

            AddHandler(Keyboard.PreviewKeyUpEvent,
                new KeyEventHandler(PrivateWindow_GlobalPreviewKeyUp),
                true);

            Deactivated += PrivateWindow_PushToTalkDeactivated;
            Closed += PrivateWindow_PushToTalkClosed;
        }

        /// <summary>
        /// Counts only the input that opened the current session. Example: in a keyboard session,
        /// holding the left mouse button while Space is up returns false. Each input counts as down
        /// if either the native probe or WPF's own state says so.
        /// </summary>
        private bool IsPrivatePushToTalkPhysicalInputDown()
        {
            bool mouseDown =
                IsPrivateVoiceNativeKeyDown(PrivateVoiceVirtualKeyLeftMouseButton) ||
                Mouse.LeftButton == MouseButtonState.Pressed;

            bool keyboardDown =
                IsPrivateVoiceNativeKeyDown(PrivateVoiceVirtualKeySpace) ||
                Keyboard.IsKeyDown(Key.Space);

            return (privatePushMouseSessionActive && mouseDown) ||
                   (privatePushKeyboardSessionActive && keyboardDown);
        }

        private void StartPrivatePushToTalkSafetyWatchdog()
        {
            // Starting is skipped while the timer already runs, so repeated presses do not restart
            // its interval.
            if (privatePushToTalkSafetyTimer != null && !privatePushToTalkSafetyTimer.IsEnabled)
                privatePushToTalkSafetyTimer.Start();
        }

        /// <summary>
        /// The single release path used by every trigger. ReleaseMouseCapture below raises
        /// LostMouseCapture synchronously, and that handler calls this method again. The
        /// in-progress guard turns that nested call into a no-op. Every flag is cleared before any
        /// control is touched, so handlers fired during the release already see the released state.
        /// </summary>
        private void ForceReleasePrivatePushToTalk(string reason)
        {
            if (privatePushReleaseInProgress)
                return;

            privatePushReleaseInProgress = true;

            try
            {
                privatePushMouseSessionActive = false;
                privatePushKeyboardSessionActive = false;
                privatePushHeld = false;

                if (privatePushToTalkSafetyTimer != null)
                    privatePushToTalkSafetyTimer.Stop();

                if (privatePushToTalkButton != null && privatePushToTalkButton.IsMouseCaptured)
                    privatePushToTalkButton.ReleaseMouseCapture();

                if (pushToTalkCheckBox != null)
                    pushToTalkCheckBox.IsChecked = false;

                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.Content = "PUSH TO TALK";
                    RczSkinManager.ApplyUnifiedButtonTone(privatePushToTalkButton, RczButtonTone.Secondary);
                }

                SetPrivateVoiceMeter(0);

                // Skipped in hands-free mode so its transport status is not overwritten with the
                // hold-to-talk prompt.
                if (privateVoiceOn && !privateHandsFree)
                {
                    SetPrivateVoiceTransportStatus("PRIVATE VOICE: READY / HOLD PTT", false);
                }

                // Raised on every call, including when nothing was held (for example, from the
                // hands-free paths), so listeners must accept a repeated false.
                PrivatePushToTalkChanged?.Invoke(targetUser, false);
                AppLogger.Info("Private PTT released: " + reason);
            }
            finally
            {
                // The guard is reset in finally, so an exception cannot block every later release.
                privatePushReleaseInProgress = false;
            }
        }

        /// <summary>
        /// A left press switches from hands-free to a mouse-held push session. Capturing the mouse
        /// sends the matching mouse-up to the button even if the pointer leaves it. Marking the
        /// press handled stops it from going on to the button's normal click handling.
        /// </summary>
        private void PrivatePushToTalkButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!privateVoiceOn || e == null || e.ChangedButton != MouseButton.Left)
                    return;

                privateHandsFree = false;

                if (privateHandsFreeCheckBox != null)
                    privateHandsFreeCheckBox.IsChecked = false;

                if (handsFreeCheckBox != null)
                    handsFreeCheckBox.IsChecked = false;

                PrivateHandsFreeChanged?.Invoke(targetUser, false);

                privatePushMouseSessionActive = true;
                privatePushKeyboardSessionActive = false;
                privatePushHeld = true;
                StartPrivatePushToTalkSafetyWatchdog();

                if (privatePushToTalkButton != null && !privatePushToTalkButton.IsMouseCaptured)
                    privatePushToTalkButton.CaptureMouse();

                if (pushToTalkCheckBox != null)
                    pushToTalkCheckBox.IsChecked = true;

                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.Content = "TALKING";
                    RczSkinManager.ApplyUnifiedButtonTone(privatePushToTalkButton, RczButtonTone.Primary);
                }

                SetPrivateVoiceTransportStatus("PRIVATE VOICE: PTT OPEN", false);
                PrivatePushToTalkChanged?.Invoke(targetUser, true);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrivatePushToTalkButton_PreviewMouseDown failed.", ex);
                // On any failure, the gate is closed again rather than left half-open.
                ForceReleasePrivatePushToTalk("mouse-down failure");
            }
        }

        /// <summary>
        /// Releases on any mouse button going up, not only the left one.
        /// </summary>
        private void PrivatePushToTalkButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ForceReleasePrivatePushToTalk("button mouse up");
            if (e != null)
                e.Handled = true;
        }

        /// <summary>
        /// Space opens a keyboard session while the button has focus. Auto-repeat events are
        /// ignored so a held Space does not re-raise the change events. Unlike the mouse path, this
        /// path does not change the button caption, the check box or the status text.
        /// </summary>
        private void PrivatePushToTalkButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!privateVoiceOn || e == null || e.Key != Key.Space || e.IsRepeat)
                return;

            privateHandsFree = false;

            if (privateHandsFreeCheckBox != null)
                privateHandsFreeCheckBox.IsChecked = false;

            if (handsFreeCheckBox != null)
                handsFreeCheckBox.IsChecked = false;

            PrivateHandsFreeChanged?.Invoke(targetUser, false);
            privatePushKeyboardSessionActive = true;
            privatePushMouseSessionActive = false;
            privatePushHeld = true;
            StartPrivatePushToTalkSafetyWatchdog();
            PrivatePushToTalkChanged?.Invoke(targetUser, true);
            e.Handled = true;
        }

        private void PrivatePushToTalkButton_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e == null || e.Key != Key.Space)
                return;

            ForceReleasePrivatePushToTalk("button key up");
            e.Handled = true;
        }

        /// <summary>
        /// Capture can be lost while the button is still physically held, for example when another
        /// window takes it. In that case the gate stays open and the watchdog releases it later.
        /// The nested call made during ForceRelease's own ReleaseMouseCapture also arrives here and
        /// stops at the in-progress guard.
        /// </summary>
        private void PrivatePushToTalkButton_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (privatePushMouseSessionActive && IsPrivateVoiceNativeKeyDown(PrivateVoiceVirtualKeyLeftMouseButton))
            {
                AppLogger.Info("Private PTT: ignored LostMouseCapture while physical left button remains held.");
                return;
            }

            ForceReleasePrivatePushToTalk("lost mouse capture after physical release");
        }

        /// <summary>
        /// Same rule as lost capture: focus moving away does not end a keyboard session while Space
        /// is still physically down.
        /// </summary>
        private void PrivatePushToTalkButton_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (privatePushKeyboardSessionActive && IsPrivateVoiceNativeKeyDown(PrivateVoiceVirtualKeySpace))
            {
                AppLogger.Info("Private PTT: ignored LostKeyboardFocus while Space remains physically held.");
                return;
            }

            ForceReleasePrivatePushToTalk("lost keyboard focus after physical release");
        }

        private void PrivatePushToTalkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the button ends a mouse session only once the native probe shows the left
            // button is up. A drag off the button while still pressed keeps transmitting.
            if (privatePushMouseSessionActive && !IsPrivateVoiceNativeKeyDown(PrivateVoiceVirtualKeyLeftMouseButton))
                ForceReleasePrivatePushToTalk("mouse leave after physical release");
        }

        private void PrivateWindow_GlobalPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any left mouse-up anywhere in the window ends a mouse session, whatever element it
            // lands on.
            if (e != null && e.ChangedButton == MouseButton.Left)
            {
                // privatePushHeld is also checked, so a press opened through the check box is
                // cleared by any left mouse-up in the window outside that check box, whose own
                // click handler toggles it.
                if (privatePushMouseSessionActive ||
                    (privatePushHeld && (pushToTalkCheckBox == null || !pushToTalkCheckBox.IsMouseOver)))
                    ForceReleasePrivatePushToTalk("global left mouse up");
            }
        }

        private void PrivateWindow_GlobalPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e != null && e.Key == Key.Space)
            {
                // A Space key-up anywhere in the window ends a keyboard session, and also any held
                // state, including one latched through the check box.
                if (privatePushKeyboardSessionActive || privatePushHeld)
                    ForceReleasePrivatePushToTalk("global key up");
            }
        }

        private void PrivateWindow_PushToTalkDeactivated(object sender, EventArgs e)
        {
            // A physical-input check can only be true when a mouse or keyboard session is active,
            // and both of those paths start the watchdog. So a gate kept open here is still
            // released by a later tick once the input goes up.
            if (privatePushHeld && IsPrivatePushToTalkPhysicalInputDown())
            {
                AppLogger.Info("Private PTT: window deactivated while physical PTT input remains held; keeping transmit gate armed.");
                return;
            }

            ForceReleasePrivatePushToTalk("window deactivated after physical release");
        }

        private void PrivatePushToTalkSafetyTimer_Tick(object sender, EventArgs e)
        {
            // Catches releases that raise no event in this window. Example: in a mouse session,
            // the user lets go over another application, so no mouse-up arrives here. The next
            // tick, within about 40 ms, sees the native left button up and closes the gate.
            if (privatePushHeld && !IsPrivatePushToTalkPhysicalInputDown())
                ForceReleasePrivatePushToTalk("safety timer - physical input released");
        }

        private void PrivateWindow_PushToTalkClosed(object sender, EventArgs e)
        {
            // Releases first so listeners get a final false. The timer is then unhooked and
            // dropped, and with the field null, StartPrivatePushToTalkSafetyWatchdog does nothing.
            ForceReleasePrivatePushToTalk("window closed");

            if (privatePushToTalkSafetyTimer != null)
            {
                privatePushToTalkSafetyTimer.Tick -= PrivatePushToTalkSafetyTimer_Tick;
                privatePushToTalkSafetyTimer.Stop();
                privatePushToTalkSafetyTimer = null;
            }
        }
#endregion

        /// <summary>
        /// Raised by RequestPrivateSessionInvite with the target user and this window. With no
        /// subscriber, that method posts a system message instead.
        /// </summary>
        public event Action<string, PrivateChatRuntimeWindow> PrivateInviteRequested;

        internal string TargetUser
        {
            get { return targetUser; }
        }

        internal string PrivateSessionId
        {
            get { return privateSessionId; }
        }

        internal bool HasPrivateSession
        {
            // A direct one-to-one chat has an empty session id; any non-blank id counts as a
            // session.
            get { return !string.IsNullOrWhiteSpace(privateSessionId); }
        }

        internal System.Collections.Generic.List<string> GetPrivateSessionMembersSnapshot()
        {
            // Returns a copy, so callers can keep or iterate it while the window rebuilds its own
            // list.
            return new System.Collections.Generic.List<string>(privateSessionMembers);
        }

        private static readonly TimeSpan PrivateSessionHistoryRetention = TimeSpan.FromHours(12);
        /// <summary>
        /// Static, so one dictionary and one lock are shared by every window instance, with user
        /// keys compared case-insensitively.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, PrivateSessionHistoryEntry> PrivateSessionHistoryByUser =
            new System.Collections.Generic.Dictionary<string, PrivateSessionHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object PrivateSessionHistoryLock = new object();

        private void InitializePrivateSessionExperience()
        {
            try
            {
                if (RuntimeParticipantsInviteButton != null)
                {
                    // The invite button is wired once here, and the window starts in the direct
                    // two-person state.
                    RuntimeParticipantsInviteButton.Click += (s, e) => RequestPrivateSessionInvite();
                }

                SetDirectPrivateParticipants();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private Chat participant panel initialization failed.", ex);
            }
        }

        /// <summary>
        /// Resets to a direct chat: empty id and owner, with the local user added first and then
        /// the target. If both names are equal apart from case, AddPrivateSessionMember keeps one
        /// entry, so the list holds a single member.
        /// </summary>
        private void SetDirectPrivateParticipants()
        {
            privateSessionId = string.Empty;
            privateSessionOwner = string.Empty;
            privateSessionMembers.Clear();
            AddPrivateSessionMember(localProfileUsername);
            AddPrivateSessionMember(targetUser);
            RefreshPrivateParticipantsPanel();
            UpdatePrivateSessionPresentation();
        }

        internal void SetPrivateSessionState(string sessionId, string owner, System.Collections.Generic.IEnumerable<string> members)
        {
            // Called off the UI thread, the update is queued with BeginInvoke and this call
            // returns before it is applied.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string, string, System.Collections.Generic.IEnumerable<string>>(SetPrivateSessionState), sessionId, owner, members);
                return;
            }

            string oldSessionId = privateSessionId;
            privateSessionId = (sessionId ?? string.Empty).Trim();
            privateSessionOwner = (owner ?? string.Empty).Trim();
            // The member list is replaced outright. The local user is appended if missing, but
            // neither the owner nor the target is added automatically. Example: members {"Ann",
            // "ann", " ", "Bob"} gives Ann, Bob, then the local user.
            privateSessionMembers.Clear();

            if (members != null)
            {
                foreach (string member in members)
                {
                    AddPrivateSessionMember(member);
                }
            }

            AddPrivateSessionMember(localProfileUsername);
            RefreshPrivateParticipantsPanel();
            UpdatePrivateSessionPresentation();

            // Announces only when the id actually changed (ignoring case) and is non-blank, so a
            // repeated update for the same session posts nothing.
            if (!string.Equals(oldSessionId, privateSessionId, StringComparison.OrdinalIgnoreCase) && HasPrivateSession)
            {
                AddMessage("[SYSTEM] Private session active with " + privateSessionMembers.Count.ToString() + " participants.");
            }
        }

        internal void ClearPrivateSessionState(string reason)
        {
            // Marshalled to the UI thread in the same way as SetPrivateSessionState.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(ClearPrivateSessionState), reason);
                return;
            }

            bool hadSession = HasPrivateSession;
            SetDirectPrivateParticipants();

            // The reason is posted only if a session existed beforehand, so clearing an already
            // direct chat stays silent.
            if (hadSession && !string.IsNullOrWhiteSpace(reason))
            {
                AddMessage("[SYSTEM] " + reason.Trim());
            }
        }

        internal bool PrivateSessionContains(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return false;

            for (int i = 0; i < privateSessionMembers.Count; i++)
            {
                // Linear scan with case-insensitive matching, the same rule
                // AddPrivateSessionMember uses, so lookups agree with how names were stored.
                if (string.Equals(privateSessionMembers[i], username, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private void AddPrivateSessionMember(string username)
        {
            // Names are trimmed and blanks dropped. A duplicate that differs only in case is
            // skipped, and the first spelling seen is kept.
            username = (username ?? string.Empty).Trim();
            if (username.Length == 0)
                return;

            for (int i = 0; i < privateSessionMembers.Count; i++)
            {
                if (string.Equals(privateSessionMembers[i], username, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            privateSessionMembers.Add(username);
        }

        private void UpdatePrivateSessionPresentation()
        {
            // Needs both a session id and more than two members. Example: a session with two
            // members still shows the 1-to-1 texts, while three members shows "PRIVATE SESSION • 3
            // USERS".
            bool multiUser = HasPrivateSession && privateSessionMembers.Count > 2;
            int count = privateSessionMembers.Count;

            if (RuntimeSubtitleText != null)
                RuntimeSubtitleText.Text = multiUser ? "PRIVATE SESSION • " + count.ToString() + " USERS" : targetUser;

            if (RuntimeChannelModeText != null)
                RuntimeChannelModeText.Text = multiUser ? count.ToString() + "-USER PRIVATE SESSION" : "1-TO-1 CONVERSATION";

            if (RuntimeConversationModeText != null)
                RuntimeConversationModeText.Text = multiUser ? "Server-authoritative multi-user RCZ private messaging session." : "Direct RCZ private messaging session.";

            if (RuntimeContactHeaderTitleText != null)
                RuntimeContactHeaderTitleText.Text = multiUser ? "SESSION" : "CONTACT";

            if (RuntimeContactHeaderSubtitleText != null)
                RuntimeContactHeaderSubtitleText.Text = multiUser ? "PARTICIPANTS & CONTACT" : "PRIVATE SESSION PROFILE";

            if (RuntimeParticipantsSubtext != null)
                RuntimeParticipantsSubtext.Text = multiUser ? "SERVER-AUTHORIZED SESSION MEMBERS" : "PRIVATE CHAT MEMBERS";

            // In multi-user mode both avatar images show the shared fallback image instead of the
            // target's picture.
            ImageSource sessionAvatar = multiUser
                ? Services.ReaperVisualIdentity.AvatarFallbackImage
                : ResolvePrivateProfileAvatar(targetUser);

            if (RuntimeConversationAvatarPicture != null)
                RuntimeConversationAvatarPicture.Source = sessionAvatar;

            if (RuntimeProfileAvatarPicture != null)
                RuntimeProfileAvatarPicture.Source = sessionAvatar;

            if (RuntimeProfileNameText != null)
                RuntimeProfileNameText.Text = multiUser ? "PRIVATE SESSION" : targetUser;
        }



        /// <summary>
        /// Rebuilds every row from scratch on each call, so row order follows
        /// privateSessionMembers.
        /// </summary>
        private void RefreshPrivateParticipantsPanel()
        {
            if (RuntimeParticipantsList == null)
                return;

            RuntimeParticipantsList.Items.Clear();

            for (int i = 0; i < privateSessionMembers.Count; i++)
            {
                string member = privateSessionMembers[i];
                RuntimeParticipantsList.Items.Add(BuildPrivateParticipantRow(member));
            }

            if (RuntimeParticipantsCountText != null)
                RuntimeParticipantsCountText.Text = privateSessionMembers.Count.ToString();

            if (RuntimeParticipantsInviteButton != null)
            {
                // Once the window is marked closed, invites are disabled. The caption then depends
                // on whether a session already exists.
                RuntimeParticipantsInviteButton.IsEnabled = !privateWindowClosed;
                RuntimeParticipantsInviteButton.Content = HasPrivateSession ? "INVITE ANOTHER" : "INVITE USER";
            }
        }

        /// <summary>
        /// Builds a three-column row: a fixed 58-pixel avatar column, a star-sized name column and
        /// an auto-width status dot. Brushes are set as resource references, so they follow later
        /// skin changes without a rebuild.
        /// </summary>
        private ListBoxItem BuildPrivateParticipantRow(string member)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(2, 7, 2, 7);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border badge = new Border();
            badge.Width = 48;
            badge.Height = 48;
            badge.CornerRadius = new CornerRadius(24);
            badge.BorderThickness = new Thickness(1);
            badge.SetResourceReference(Border.BorderBrushProperty, "RczUiAccentMedium");
            badge.Margin = new Thickness(0, 0, 10, 0);

            Image avatarImage = new Image();
            avatarImage.Source = ResolvePrivateProfileAvatar(member);
            avatarImage.Stretch = Stretch.Uniform;
            badge.Child = avatarImage;
            // Registers the image under the member's name, in addition to setting its current
            // source above.
            RegisterPrivateMessageAvatarImage(member, avatarImage);
            Grid.SetColumn(badge, 0);
            row.Children.Add(badge);

            string suffix = string.Empty;
            // The local user always gets "(YOU)", even when also the owner. "(HOST)" is shown only
            // inside a session.
            if (string.Equals(member, localProfileUsername, StringComparison.OrdinalIgnoreCase))
                suffix = "  (YOU)";
            else if (HasPrivateSession && string.Equals(member, privateSessionOwner, StringComparison.OrdinalIgnoreCase))
                suffix = "  (HOST)";

            TextBlock nameText = new TextBlock();
            nameText.Text = member + suffix;
            nameText.FontSize = 16;
            nameText.FontWeight = FontWeights.SemiBold;
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "RczTextPrimary");
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(nameText, 1);
            row.Children.Add(nameText);

            TextBlock dot = new TextBlock();
            dot.Text = "●";
            dot.FontSize = 12;
            dot.FontWeight = FontWeights.Bold;
            dot.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.ToolTip = "Online private-session participant";
            Grid.SetColumn(dot, 2);
            row.Children.Add(dot);

            // Tag holds the plain member name, without the suffix shown in the row text.
            return new ListBoxItem
            {
                Content = row,
                Tag = member,
                Padding = new Thickness(1),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                IsTabStop = false,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
        }

        private void RequestPrivateSessionInvite()
        {
            try
            {
                // The handler is copied to a local first, so the null check and the call use the
                // same delegate even if subscribers change in between.
                var handler = PrivateInviteRequested;
                if (handler == null)
                {
                    AddMessage("[SYSTEM] Invite is unavailable. Reconnect and reopen Private Chat.");
                    return;
                }

                handler(targetUser, this);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private session invite request failed.", ex);
                AddMessage("[SYSTEM] Invite could not be opened.");
            }
        }

        /// <summary>
        /// Holds one user's message list and a last-access time, which is set when the entry is
        /// created.
        /// </summary>
        private sealed class PrivateSessionHistoryEntry
        {
            internal readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
            internal DateTime LastAccessUtc = DateTime.UtcNow;
        }
        /// <summary>
        /// A plain mutable holder pairing an Ellipse with numeric fields; it has no behaviour of
        /// its own.
        /// </summary>
        private class PrivateParticle
        {
            public System.Windows.Shapes.Ellipse Shape;
            public double X;
            public double Y;
            public double VX;
            public double VY;
            public double Life;
            public double MaxLife;
        }
    }
}
