/*
 * Runs the voice transmit state machine for room and private voice, and forwards many older
 * field-style properties to the account, room and appearance state objects. All transmit changes
 * go through TransitionVoiceTransmitState. It swaps the state into an int field atomically, logs
 * real changes and redraws the voice rail. The room setters, the push-to-talk handler and the
 * private setters each choose a target state from their flags, and the room and private paths hand
 * the shared state back to Off only from their own states. Presentation work can be requested from
 * any thread and is re-posted to the dispatcher. The mute flag and the open-mic preference are
 * also ints read with Volatile and written with Interlocked.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Timers;
using Emoji.Wpf;
using Timer = System.Timers.Timer;

namespace ObneBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Values 1 to 3 are room modes, 4 to 6 are private modes and 0 is idle. The state is kept
        /// as an int in voiceTransmitStateValue so that Interlocked can swap it.
        /// </summary>
        private enum VoiceTransmitState
        {
            Off = 0,
            RoomPushToTalkReady = 1,
            RoomPushToTalkTransmitting = 2,
            RoomOpenMic = 3,
            PrivatePushToTalkReady = 4,
            PrivatePushToTalkTransmitting = 5,
            PrivateHandsFree = 6
        }

        /// <summary>
        /// Changes the shared state and reports it. Calling with the current state does nothing
        /// visible: there is no log line and no UI refresh.
        /// </summary>
        private void TransitionVoiceTransmitState(VoiceTransmitState nextState, string reason)
        {
            // The exchange stores the new value before the comparison. Two racing callers
            // therefore each see a different previous value, and at most one of them logs a given
            // change.
            VoiceTransmitState previousState = (VoiceTransmitState)Interlocked.Exchange(
                ref voiceTransmitStateValue,
                (int)nextState);

            if (previousState == nextState)
            {
                return;
            }

            // For example, Ready to Transmitting with reason "key" logs "Voice state
            // RoomPushToTalkReady -> RoomPushToTalkTransmitting (key)". A blank reason adds no
            // parentheses.
            AppLogger.Info(
                "Voice state " +
                previousState +
                " -> " +
                nextState +
                (string.IsNullOrWhiteSpace(reason) ? string.Empty : " (" + reason + ")"));
            // Passes nextState rather than reading the field back, so the refresh shows the target
            // of this call.
            RefreshVoiceRailPresentation(nextState);
        }

        /// <summary>
        /// Safe to call from audio or timer threads. Off the UI thread it posts itself to the
        /// dispatcher with the captured state. The request is dropped once the dispatcher has begun
        /// shutting down.
        /// </summary>
        private void RefreshVoiceRailPresentation(VoiceTransmitState state)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(() => RefreshVoiceRailPresentation(state));
                }
                return;
            }

            // All three room states count as talk mode. Only Transmitting and OpenMic light the
            // glow, so the Ready state shows the panel without the pulse. Private states count as
            // neither.
            bool roomTalkModeActive =
                state == VoiceTransmitState.RoomPushToTalkReady ||
                state == VoiceTransmitState.RoomPushToTalkTransmitting ||
                state == VoiceTransmitState.RoomOpenMic;
            bool transmitting =
                state == VoiceTransmitState.RoomPushToTalkTransmitting ||
                state == VoiceTransmitState.RoomOpenMic;

            // Pinning always keeps the panel open. The first entry into room talk mode opens it
            // once per session, and the flag stops it reopening after the user closes it. Leaving
            // room mode closes it only when the saved preference is collapsed. In every other case
            // the user's choice stays as it is.
            if (AdvancedVoiceExpander != null)
            {
                if (advancedVoicePinned)
                {
                    AdvancedVoiceExpander.IsExpanded = true;
                }
                else if (roomTalkModeActive && !advancedVoiceAutoExpandedThisSession)
                {
                    AdvancedVoiceExpander.IsExpanded = true;
                    // Setting IsExpanded raises the Expanded event. AdvancedVoiceExpander_Expanded
                    // then records the preference as expanded unless a restore is in progress.
                    advancedVoiceAutoExpandedThisSession = true;
                }
                else if (!roomTalkModeActive && !advancedVoiceExpandedPreference)
                {
                    AdvancedVoiceExpander.IsExpanded = false;
                }
            }

            if (AdvancedVoicePinButton != null)
            {
                AdvancedVoicePinButton.Content = advancedVoicePinned ? "PINNED" : "PIN";
                AdvancedVoicePinButton.ToolTip = advancedVoicePinned
                    ? "Advanced Voice is pinned open"
                    : "Keep Advanced Voice open";
            }

            UpdateVoiceTransmitPulse(transmitting);
        }

        /// <summary>
        /// Turns the glow on with a looping opacity pulse, or turns it off. The pulse runs 0.28 to
        /// 0.78 over 620 ms and then reverses, so one full cycle takes 1240 ms.
        /// </summary>
        private void UpdateVoiceTransmitPulse(bool transmitting)
        {
            if (VoiceSectionLiveGlow == null)
            {
                return;
            }

            // Passing null removes any running opacity animation. Without it, the animated value
            // would keep overriding the local values set below.
            VoiceSectionLiveGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            if (!transmitting)
            {
                VoiceSectionLiveGlow.Opacity = 0;
                VoiceSectionLiveGlow.BlurRadius = 0;
                return;
            }

            // The animation is created lazily and reused, so repeated refreshes do not allocate
            // new timelines.
            if (voiceTransmitPulseOpacityAnimation == null)
            {
                voiceTransmitPulseOpacityAnimation = new DoubleAnimation(0.28, 0.78, TimeSpan.FromMilliseconds(620))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
            }

            VoiceSectionLiveGlow.BlurRadius = 14;
            VoiceSectionLiveGlow.BeginAnimation(DropShadowEffect.OpacityProperty, voiceTransmitPulseOpacityAnimation);
        }

        /// <summary>
        /// Walks up the visual parent chain starting with source itself, so source is returned when
        /// it is already a T. Returns null for a null source or when no ancestor matches.
        /// </summary>
        private static T FindVisualAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            DependencyObject current = source;
            while (current != null)
            {
                if (current is T typed)
                {
                    return typed;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Pinning sets the expanded preference to true and opens the panel. Unpinning leaves the
        /// panel and the preference as they were. The setting is saved in both cases.
        /// </summary>
        private void AdvancedVoicePinButton_Click(object sender, RoutedEventArgs e)
        {
            advancedVoicePinned = !advancedVoicePinned;
            if (advancedVoicePinned)
            {
                advancedVoiceExpandedPreference = true;
                if (AdvancedVoiceExpander != null)
                {
                    AdvancedVoiceExpander.IsExpanded = true;
                }
            }

            RefreshVoiceRailPresentation(CurrentVoiceTransmitState);
            SaveSettings();
            // Marks the routed click handled so it does not travel on to ancestor elements.
            e.Handled = true;
        }

        /// <summary>
        /// Records a user expansion as the saved preference. Changes made while preferences are
        /// being restored are ignored so the restore does not overwrite itself. Saving is deferred
        /// until the window is loaded and skipping is off.
        /// </summary>
        private void AdvancedVoiceExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (restoringAdvancedVoicePreferences)
            {
                return;
            }

            advancedVoiceExpandedPreference = true;
            if (IsLoaded && !skipSettingsSave)
            {
                SaveSettings();
            }
        }

        /// <summary>
        /// A collapse while pinned is undone at once, and the preference is left unchanged.
        /// Otherwise the collapsed preference is stored and saved under the same conditions as
        /// expansion.
        /// </summary>
        private void AdvancedVoiceExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            if (restoringAdvancedVoicePreferences)
            {
                return;
            }

            if (advancedVoicePinned)
            {
                if (AdvancedVoiceExpander != null)
                {
                    AdvancedVoiceExpander.IsExpanded = true;
                }
                return;
            }

            advancedVoiceExpandedPreference = false;
            if (IsLoaded && !skipSettingsSave)
            {
                SaveSettings();
            }
        }

        /// <summary>
        /// True only in the three room states. Private voice makes this false even though the
        /// microphone may be live.
        /// </summary>
        private bool voiceEnabled
        {
            get
            {
                VoiceTransmitState state = CurrentVoiceTransmitState;
                return state == VoiceTransmitState.RoomPushToTalkReady ||
                       state == VoiceTransmitState.RoomPushToTalkTransmitting ||
                       state == VoiceTransmitState.RoomOpenMic;
            }
        }
        /// <summary>
        /// Reports the stored preference, not the live state, so it can be true while room voice is
        /// off.
        /// </summary>
        private bool openMicEnabled => RoomOpenMicPreference;
        private bool pushToTalkHeld => roomPushToTalkState.IsPressed;
        /// <summary>
        /// Incoming mute lives in an int so that other threads can read it without a lock.
        /// </summary>
        private bool muteVoice => Volatile.Read(ref incomingVoiceMutedValue) != 0;

        /// <summary>
        /// Swaps the flag and logs only when the value actually flips. For example, muting while
        /// already muted (previous 1, muted true) writes no log line.
        /// </summary>
        private void SetIncomingVoiceMuted(bool muted, string reason)
        {
            int previousValue = Interlocked.Exchange(ref incomingVoiceMutedValue, muted ? 1 : 0);
            if ((previousValue != 0) != muted)
            {
                AppLogger.Info(
                    "Incoming voice mute " +
                    (muted ? "enabled" : "disabled") +
                    (string.IsNullOrWhiteSpace(reason) ? string.Empty : " (" + reason + ")"));
            }
        }
        private bool RoomOpenMicPreference => Volatile.Read(ref roomOpenMicPreferenceValue) != 0;

        /// <summary>
        /// Only stores the preference. The transmit state is changed by the callers, for example
        /// SetRoomOpenMic.
        /// </summary>
        private void SetRoomOpenMicPreference(bool enabled)
        {
            Interlocked.Exchange(ref roomOpenMicPreferenceValue, enabled ? 1 : 0);
        }

        /// <summary>
        /// Disabling moves to Off only from a room state, so an active private session is left
        /// alone. Enabling picks OpenMic or PushToTalkReady from the preference, from whatever
        /// state is current. For example, enabling while Transmitting with the preference off goes
        /// to Ready.
        /// </summary>
        private void SetRoomVoiceEnabled(bool enabled, string reason)
        {
            if (!enabled)
            {
                if (voiceEnabled)
                {
                    TransitionVoiceTransmitState(VoiceTransmitState.Off, reason);
                }
                return;
            }

            TransitionVoiceTransmitState(
                RoomOpenMicPreference
                    ? VoiceTransmitState.RoomOpenMic
                    : VoiceTransmitState.RoomPushToTalkReady,
                reason);
        }

        /// <summary>
        /// Switching to open mic first force-releases push-to-talk so that no held gate carries
        /// over. The preference is stored even while room voice is off, so the next
        /// SetRoomVoiceEnabled uses it. The state only changes while room voice is on.
        /// </summary>
        private void SetRoomOpenMic(bool enabled, string reason)
        {
            if (enabled)
            {
                ForceReleaseRoomPushToTalk("switching to open mic");
            }

            SetRoomOpenMicPreference(enabled);
            if (voiceEnabled)
            {
                TransitionVoiceTransmitState(
                    enabled ? VoiceTransmitState.RoomOpenMic : VoiceTransmitState.RoomPushToTalkReady,
                    reason);
            }
        }

        /// <summary>
        /// Adds or removes the local user in the roster's talking set, keyed by the cleaned display
        /// name. A blank name is skipped. Holding refreshes the timestamp on every call, but the
        /// list is redrawn only when the entry is added or removed.
        /// </summary>
        private void SetLocalRoomRosterTalkingState(bool talking)
        {
            try
            {
                string selfUser = CleanUserDisplayName(username);
                if (string.IsNullOrWhiteSpace(selfUser))
                {
                    return;
                }

                bool changed;
                if (talking)
                {
                    changed = !talkingUsers.ContainsKey(selfUser);
                    talkingUsers[selfUser] = DateTime.Now;
                }
                else
                {
                    changed = talkingUsers.Remove(selfUser);
                }

                if (changed)
                {
                    RefreshUserListDisplay();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetLocalRoomRosterTalkingState failed.", ex);
            }
        }

        private void SetRoomPushToTalk(bool held, string reason)
        {
            // A press is accepted only when room voice is on, the open-mic preference is off, and
            // a physical key or button is really down. Any other press goes through the
            // forced-release path instead.
            if (held)
            {
                if (!voiceEnabled || RoomOpenMicPreference || !IsRoomPushToTalkPhysicalInputDown())
                {
                    ForceReleaseRoomPushToTalk("PTT press rejected because no physical input is held");
                    return;
                }

                // The gate opens before the state changes to Transmitting. Next the roster marks
                // the user as talking, and then the press is reported.
                roomPushToTalkState.OpenTransmitGate();
                TransitionVoiceTransmitState(VoiceTransmitState.RoomPushToTalkTransmitting, reason);
                SetLocalRoomRosterTalkingState(true);
                ReportPttCertificationPress(reason);
                return;
            }

            // Release runs in full whatever the current state: it clears the held inputs, stops
            // the watchdog and clears the roster mark.
            roomPushToTalkState.ClearAll();
            StopRoomPushToTalkSafetyWatchdog();
            SetLocalRoomRosterTalkingState(false);

            // Frees the mouse capture taken by the on-screen button so it stops receiving mouse
            // input after the release.
            if (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured)
            {
                PushToTalkButton.ReleaseMouseCapture();
            }

            if (CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting)
            {
                TransitionVoiceTransmitState(VoiceTransmitState.RoomPushToTalkReady, reason);
                return;
            }

            // Repairs a room state that does not match push-to-talk mode. For example, RoomOpenMic
            // left behind after the preference was turned off is moved back to Ready.
            if (voiceEnabled && !RoomOpenMicPreference && CurrentVoiceTransmitState != VoiceTransmitState.RoomPushToTalkReady)
            {
                TransitionVoiceTransmitState(VoiceTransmitState.RoomPushToTalkReady, reason);
            }
        }

        /// <summary>
        /// These read privateVoiceSessionState, which is kept separately from the shared transmit
        /// state.
        /// </summary>
        private bool privateVoiceEnabled => privateVoiceSessionState.IsEnabled;
        private bool privateHandsFreeEnabled => privateVoiceSessionState.IsHandsFree;
        private bool privatePushToTalkHeld => privateVoiceSessionState.IsPushToTalkHeld;
        private bool PrivateHandsFreePreference => privateVoiceSessionState.HandsFreePreference;

        private static bool IsPrivateVoiceState(VoiceTransmitState state)
        {
            return state == VoiceTransmitState.PrivatePushToTalkReady ||
                   state == VoiceTransmitState.PrivatePushToTalkTransmitting ||
                   state == VoiceTransmitState.PrivateHandsFree;
        }

        /// <summary>
        /// Updates the session object first, then the shared state. Disabling returns to Off only
        /// from a private state, so room voice is untouched. Hands-free takes priority over held:
        /// (true, true, true) gives PrivateHandsFree, and (true, false, true) gives
        /// PrivatePushToTalkTransmitting. The pushToTalkHeld parameter hides the property of the
        /// same name.
        /// </summary>
        private void SetPrivateVoiceMode(bool enabled, bool handsFree, bool pushToTalkHeld, string reason)
        {
            privateVoiceSessionState.SetMode(enabled, handsFree, pushToTalkHeld);

            VoiceTransmitState currentState = CurrentVoiceTransmitState;
            if (!enabled)
            {
                if (IsPrivateVoiceState(currentState))
                {
                    TransitionVoiceTransmitState(VoiceTransmitState.Off, reason);
                }
                return;
            }

            VoiceTransmitState nextState = handsFree
                ? VoiceTransmitState.PrivateHandsFree
                : (pushToTalkHeld ? VoiceTransmitState.PrivatePushToTalkTransmitting : VoiceTransmitState.PrivatePushToTalkReady);
            TransitionVoiceTransmitState(nextState, reason);
        }

        /// <summary>
        /// The hands-free choice is stored even while private voice is off, but the state only
        /// changes while it is on. Turning hands-free off goes to Ready even if push-to-talk is
        /// currently held.
        /// </summary>
        private void SetPrivateHandsFree(bool enabled, string reason)
        {
            privateVoiceSessionState.SetHandsFree(enabled);
            if (!privateVoiceSessionState.IsEnabled)
            {
                return;
            }

            TransitionVoiceTransmitState(
                enabled ? VoiceTransmitState.PrivateHandsFree : VoiceTransmitState.PrivatePushToTalkReady,
                reason);
        }

        /// <summary>
        /// While private voice is off, the held flag is forced to false and the transmit state is
        /// not touched. Otherwise held maps to Transmitting and released maps to Ready.
        /// </summary>
        private void SetPrivatePushToTalk(bool held, string reason)
        {
            if (!privateVoiceSessionState.IsEnabled)
            {
                privateVoiceSessionState.SetPushToTalkHeld(false);
                return;
            }

            privateVoiceSessionState.SetPushToTalkHeld(held);
            TransitionVoiceTransmitState(
                held ? VoiceTransmitState.PrivatePushToTalkTransmitting : VoiceTransmitState.PrivatePushToTalkReady,
                reason);
        }
        /// <summary>
        /// From here down, the properties have no storage of their own. Each getter and setter
        /// forwards to one field of an account, room or appearance state object.
        /// </summary>
        private int failedAccountLoginAttempts
        {
            get { return accountSession.FailedLoginAttempts; }
            set { accountSession.FailedLoginAttempts = value; }
        }
        private string roomName
        {
            get { return roomMembershipState.RoomName; }
            set { roomMembershipState.RoomName = value; }
        }
        private List<string> roomUsers => roomMembershipState.Users;
        private bool privateRoomEnabled
        {
            get { return roomWorkflowState.PrivateRoomEnabled; }
            set { roomWorkflowState.PrivateRoomEnabled = value; }
        }
        /// <summary>
        /// A null password is stored as an empty string, so readers never receive null.
        /// </summary>
        private string privateRoomPassword
        {
            get { return roomWorkflowState.PrivateRoomPassword; }
            set { roomWorkflowState.PrivateRoomPassword = value ?? string.Empty; }
        }
        private bool currentRoomIsPrivate
        {
            get { return roomMembershipState.IsPrivate; }
            set { roomMembershipState.IsPrivate = value; }
        }
        private bool currentRoomIsLocked
        {
            get { return roomMembershipState.IsLocked; }
            set { roomMembershipState.IsLocked = value; }
        }
        private bool currentUserIsPrivateRoomHost
        {
            get { return accountAuthority.CurrentUserIsPrivateRoomHost; }
            set { accountAuthority.CurrentUserIsPrivateRoomHost = value; }
        }
        private bool currentUserIsCreator
        {
            get { return accountAuthority.CurrentUserIsCreator; }
            set { accountAuthority.CurrentUserIsCreator = value; }
        }
        private bool creatorVerifiedLocally
        {
            get { return accountIdentity.CreatorVerifiedLocally; }
            set { accountIdentity.CreatorVerifiedLocally = value; }
        }
        private bool isPrivateRoomWindowInstance
        {
            get { return roomWorkflowState.IsPrivateRoomWindowInstance; }
            set { roomWorkflowState.IsPrivateRoomWindowInstance = value; }
        }
        private bool fightRoomDisclaimerAcceptedThisSession
        {
            get { return roomWorkflowState.FightRoomDisclaimerAcceptedThisSession; }
            set { roomWorkflowState.FightRoomDisclaimerAcceptedThisSession = value; }
        }
        /// <summary>
        /// The appearance setters only store flags in appearanceFxState. Nothing in these accessors
        /// applies or redraws the effects.
        /// </summary>
        private bool lowFxMode
        {
            get { return appearanceFxState.LowFxMode; }
            set { appearanceFxState.LowFxMode = value; }
        }
        private bool fxMasterEnabled
        {
            get { return appearanceFxState.MasterEnabled; }
            set { appearanceFxState.MasterEnabled = value; }
        }
        private bool fxMouseMagicEnabled
        {
            get { return appearanceFxState.MouseMagicEnabled; }
            set { appearanceFxState.MouseMagicEnabled = value; }
        }
        private bool fxSettingsWindowFxEnabled
        {
            get { return appearanceFxState.SettingsWindowFxEnabled; }
            set { appearanceFxState.SettingsWindowFxEnabled = value; }
        }
        private bool fxReaperPulseEnabled
        {
            get { return appearanceFxState.ReaperPulseEnabled; }
            set { appearanceFxState.ReaperPulseEnabled = value; }
        }
        private bool fxScanLineEnabled
        {
            get { return appearanceFxState.ScanLineEnabled; }
            set { appearanceFxState.ScanLineEnabled = value; }
        }
        private bool fxEnergySweepEnabled
        {
            get { return appearanceFxState.EnergySweepEnabled; }
            set { appearanceFxState.EnergySweepEnabled = value; }
        }
        private bool fxEmberWindEnabled
        {
            get { return appearanceFxState.EmberWindEnabled; }
            set { appearanceFxState.EmberWindEnabled = value; }
        }
        private bool fxMainShineEnabled
        {
            get { return appearanceFxState.MainShineEnabled; }
            set { appearanceFxState.MainShineEnabled = value; }
        }
        private bool fxFrameGlowEnabled
        {
            get { return appearanceFxState.FrameGlowEnabled; }
            set { appearanceFxState.FrameGlowEnabled = value; }
        }
        /// <summary>
        /// The preset name is stored as given, with no null check, unlike the room password setter.
        /// </summary>
        private string selectedFxPreset
        {
            get { return appearanceFxState.SelectedPreset; }
            set { appearanceFxState.SelectedPreset = value; }
        }
        private bool fxGhostParticlesEnabled
        {
            get { return appearanceFxState.GhostParticlesEnabled; }
            set { appearanceFxState.GhostParticlesEnabled = value; }
        }
        private bool fxFloatingSparksEnabled
        {
            get { return appearanceFxState.FloatingSparksEnabled; }
            set { appearanceFxState.FloatingSparksEnabled = value; }
        }
        private bool fxCursorTrailEnabled
        {
            get { return appearanceFxState.CursorTrailEnabled; }
            set { appearanceFxState.CursorTrailEnabled = value; }
        }
        private bool fxClickBurstEnabled
        {
            get { return appearanceFxState.ClickBurstEnabled; }
            set { appearanceFxState.ClickBurstEnabled = value; }
        }
        private bool fxCursorGlowEnabled
        {
            get { return appearanceFxState.CursorGlowEnabled; }
            set { appearanceFxState.CursorGlowEnabled = value; }
        }
        private bool fxButtonGlowEnabled
        {
            get { return appearanceFxState.ButtonGlowEnabled; }
            set { appearanceFxState.ButtonGlowEnabled = value; }
        }
        private bool fxButtonSweepEnabled
        {
            get { return appearanceFxState.ButtonSweepEnabled; }
            set { appearanceFxState.ButtonSweepEnabled = value; }
        }
        private bool fxHeaderGlowEnabled
        {
            get { return appearanceFxState.HeaderGlowEnabled; }
            set { appearanceFxState.HeaderGlowEnabled = value; }
        }
        private bool fxWindowBorderPulseEnabled
        {
            get { return appearanceFxState.WindowBorderPulseEnabled; }
            set { appearanceFxState.WindowBorderPulseEnabled = value; }
        }
        private bool fxPanelIdleGlowEnabled
        {
            get { return appearanceFxState.PanelIdleGlowEnabled; }
            set { appearanceFxState.PanelIdleGlowEnabled = value; }
        }
        private bool fxAnimateHeadersEnabled
        {
            get { return appearanceFxState.AnimateHeadersEnabled; }
            set { appearanceFxState.AnimateHeadersEnabled = value; }
        }
        private bool fxAnimateButtonsEnabled
        {
            get { return appearanceFxState.AnimateButtonsEnabled; }
            set { appearanceFxState.AnimateButtonsEnabled = value; }
        }
        private bool fxAnimateStatusEnabled
        {
            get { return appearanceFxState.AnimateStatusEnabled; }
            set { appearanceFxState.AnimateStatusEnabled = value; }
        }
        private bool fxAnimateNotificationsEnabled
        {
            get { return appearanceFxState.AnimateNotificationsEnabled; }
            set { appearanceFxState.AnimateNotificationsEnabled = value; }
        }
        /// <summary>
        /// Stores only the automatic low-effects setting. lowFxMode is a separate flag and is not
        /// changed by this setter.
        /// </summary>
        private bool autoLowFxEnabled
        {
            get { return appearanceFxState.AutoLowFxEnabled; }
            set { appearanceFxState.AutoLowFxEnabled = value; }
        }
    }
}
