/*
 * Runs the window's room voice and its one-to-one private voice, which use two separate audio
 * transports. Room voice runs on sharedVoiceHardware. Private voice runs on
 * passivePrivateVoiceHardware, which stays receive-only when no call is active. Starting room
 * voice stops any private call, and a fresh private start stops room voice. Both refuse to start
 * while the conference microphone is on or the room session is not ready.
 * privateVoiceTargetCoordinator holds the current private target and its chat window, and each
 * private chat window's start, stop, hands-free and push-to-talk events are wired back to handlers
 * here. Joins go out as encrypted, rate-limited VJOIN/VPJOIN UDP packets, shutdowns send short
 * text packets to the server, and hardware faults are marshalled to the UI dispatcher to force
 * voice off.
 */
using NAudio.Wave;
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services;
using ObneBex.Services.Voice;
using ObneBex.Voice;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Adds the cleaned name to mutedVoiceUsers or removes it, posts a matching system message
        /// and redraws the user list. A null or whitespace name changes nothing. The set is keyed
        /// by CleanUserDisplayName output, so any other lookup in it has to clean the name the same
        /// way.
        /// </summary>
        private void ToggleUserVoiceMute(string user)
        {
            if (string.IsNullOrWhiteSpace(user))
                return;

            string cleanUser =
                CleanUserDisplayName(user);

            if (mutedVoiceUsers.Contains(cleanUser))
            {
                mutedVoiceUsers.Remove(cleanUser);

                AddSystemMessage(
                    "Voice unmuted: " + cleanUser);
            }
            else
            {
                mutedVoiceUsers.Add(cleanUser);

                AddSystemMessage(
                    "Voice muted: " + cleanUser);
            }

            RefreshUserListDisplay();
        }


        /// <summary>
        /// Finds the chat window to show private voice state for a user. The coordinator's active
        /// window wins when its target matches, ignoring case. Otherwise the cleaned name is looked
        /// up in privateChatWindows, which uses that dictionary's own key comparison. Returns null
        /// for a blank name, no match, or any exception, which is logged.
        /// </summary>
        PrivateChatRuntimeWindow GetPrivateVoiceWindowForTarget(string targetUser)
        {
            try
            {
                targetUser =
                    CleanUserDisplayName(targetUser);

                if (string.IsNullOrWhiteSpace(targetUser))
                    return null;

                if (privateVoiceTargetCoordinator.ActiveWindow != null &&
                    string.Equals(
                        privateVoiceTargetCoordinator.TargetUser,
                        targetUser,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return privateVoiceTargetCoordinator.ActiveWindow;
                }

                if (privateChatWindows.ContainsKey(targetUser))
                {
                    return
                        privateChatWindows[
                            targetUser];
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "GetPrivateVoiceWindowForTarget failed.",
                    ex);
            }

            return null;
        }

        /// <summary>
        /// Copies the shared private voice flags and status text into one chat window. A null
        /// window is a no-op.
        /// </summary>
        void ApplyPrivateVoiceStateToWindow(
            PrivateChatRuntimeWindow window,
            string statusText)
        {
            try
            {
                if (window == null)
                    return;

                window.SetPrivateVoiceState(
                    privateVoiceEnabled,
                    privateHandsFreeEnabled,
                    privatePushToTalkHeld,
                    statusText);

                // When private voice is off, both window meters are set to zero so the last audio
                // level does not stay frozen on screen.
                if (!privateVoiceEnabled)
                {
                    window.SetPrivateVoiceMeter(0);
                    window.SetPrivateIncomingVoiceMeter(0);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "ApplyPrivateVoiceStateToWindow failed.",
                    ex);
            }
        }

        /// <summary>
        /// Resolves the window for a user and applies the shared state to it. When no window is
        /// found, the null result makes the apply step do nothing.
        /// </summary>
        void ApplyPrivateVoiceStateToTargetWindow(
            string targetUser,
            string statusText)
        {
            try
            {
                PrivateChatRuntimeWindow window =
                    GetPrivateVoiceWindowForTarget(
                        targetUser);

                ApplyPrivateVoiceStateToWindow(
                    window,
                    statusText);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "ApplyPrivateVoiceStateToTargetWindow failed.",
                    ex);
            }
        }

        /// <summary>
        /// Handler wired to a chat window's PrivateVoiceStartRequested event. Unlike
        /// MainPrivateVoiceStartRequested, it has no blank-target check here. A blank target
        /// therefore reaches StartPrivateVoice, which rejects it only after its
        /// conference-microphone check.
        /// </summary>
        void StartPrivateVoiceForUser(
            string target,
            PrivateChatRuntimeWindow window)
        {
            try
            {
                target =
                    CleanUserDisplayName(target);

                if (window != null)
                {
                    privateVoiceTargetCoordinator.RebindIfTarget(
                        target,
                        window);
                    // Rewiring goes through WirePrivateVoiceEvents, which unsubscribes before
                    // subscribing, so doing it on every start leaves one handler per event.
                    WirePrivateVoiceEvents(
                        window,
                        target);
                }

                StartPrivateVoice(
                    target,
                    window);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "StartPrivateVoiceForUser failed.",
                    ex);
            }
        }

        /// <summary>
        /// Handler for a window's stop request. It stops private voice only when the cleaned name
        /// matches the coordinator's current target, ignoring case. A stop raised from another
        /// user's window leaves the running call alone.
        /// </summary>
        void StopPrivateVoiceForUser(
            string target)
        {
            try
            {
                target =
                    CleanUserDisplayName(target);

                if (string.IsNullOrWhiteSpace(target))
                    return;

                if (string.Equals(
                        privateVoiceTargetCoordinator.TargetUser,
                        target,
                        StringComparison.OrdinalIgnoreCase))
                {
                    StopPrivateVoice();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "StopPrivateVoiceForUser failed.",
                    ex);
            }
        }

        /// <summary>
        /// Connects a private chat window's voice events to this window's handlers and then draws
        /// the window's current voice state. It is safe to call repeatedly for the same window.
        /// </summary>
        void WirePrivateVoiceEvents(
            PrivateChatRuntimeWindow privateWin,
            string targetUser)
        {
            try
            {
                if (privateWin == null)
                    return;

                targetUser =
                    CleanUserDisplayName(targetUser);

                // Every handler is removed before it is added, so repeated wiring never stacks
                // duplicate subscriptions. A duplicate would make one click start or stop voice
                // twice.
                privateWin.PrivateVoiceStartRequested -=
                    StartPrivateVoiceForUser;

                privateWin.PrivateVoiceStopRequested -=
                    StopPrivateVoiceForUser;

                privateWin.PrivateHandsFreeChanged -=
                    MainPrivateHandsFreeChanged;

                privateWin.PrivatePushToTalkChanged -=
                    MainPrivatePushToTalkChanged;

                privateWin.PrivateVoiceStartRequested +=
                    StartPrivateVoiceForUser;

                privateWin.PrivateVoiceStopRequested +=
                    StopPrivateVoiceForUser;

                privateWin.PrivateHandsFreeChanged +=
                    MainPrivateHandsFreeChanged;

                privateWin.PrivatePushToTalkChanged +=
                    MainPrivatePushToTalkChanged;

                privateWin.EnsurePrivateVoiceControlWiringPublic();

                // The window shows live state only when private voice is on and aimed at this
                // user. Otherwise it is forced to OFF. Status priority is hands-free, then
                // push-to-talk held, then ready. For example, hands-free false with push-to-talk
                // held gives "PRIVATE VOICE: TALKING".
                if (privateVoiceEnabled &&
                    string.Equals(
                        privateVoiceTargetCoordinator.TargetUser,
                        targetUser,
                        StringComparison.OrdinalIgnoreCase))
                {
                    ApplyPrivateVoiceStateToWindow(
                        privateWin,
                        privateHandsFreeEnabled
                            ? "PRIVATE VOICE: HANDS FREE"
                            : privatePushToTalkHeld
                                ? "PRIVATE VOICE: TALKING"
                                : "PRIVATE VOICE: READY / HOLD PTT");
                }
                else
                {
                    privateWin.SetPrivateVoiceState(
                        false,
                        false,
                        false,
                        "PRIVATE VOICE: OFF");
                }

                privateWin.RefreshPrivateFxFromSharedState();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "WirePrivateVoiceEvents failed.",
                    ex);
            }
        }

        /// <summary>
        /// Same start path as StartPrivateVoiceForUser, except that a blank cleaned target returns
        /// before anything is rebound or started.
        /// </summary>
        void MainPrivateVoiceStartRequested(
            string target,
            PrivateChatRuntimeWindow window)
        {
            try
            {
                target =
                    CleanUserDisplayName(target);

                if (string.IsNullOrWhiteSpace(target))
                    return;

                if (window != null)
                {
                    privateVoiceTargetCoordinator.RebindIfTarget(
                        target,
                        window);
                    WirePrivateVoiceEvents(
                        window,
                        target);
                }

                StartPrivateVoice(
                    target,
                    window);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "MainPrivateVoiceStartRequested failed.",
                    ex);
            }
        }

        /// <summary>
        /// Same rule as StopPrivateVoiceForUser: only the current coordinator target can stop the
        /// call, with the name compared ignoring case.
        /// </summary>
        void MainPrivateVoiceStopRequested(
            string target)
        {
            try
            {
                target =
                    CleanUserDisplayName(target);

                if (string.IsNullOrWhiteSpace(target))
                    return;

                if (string.Equals(
                        privateVoiceTargetCoordinator.TargetUser,
                        target,
                        StringComparison.OrdinalIgnoreCase))
                {
                    StopPrivateVoice();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "MainPrivateVoiceStopRequested failed.",
                    ex);
            }
        }

        /// <summary>
        /// Reacts to a window's hands-free toggle for the named user.
        /// </summary>
        void MainPrivateHandsFreeChanged(
            string user,
            bool handsFree)
        {
            try
            {
                user =
                    CleanUserDisplayName(user);

                // Turning hands-free on first releases push-to-talk, so the two transmit modes are
                // never both set.
                if (handsFree)
                {
                    SetPrivatePushToTalk(
                        false,
                        "private PTT released/reset");
                }

                SetPrivateHandsFree(
                    handsFree,
                    "private hands-free changed");

                // When hands-free is turned on while private voice is off or aimed at someone
                // else, a call is started with this user instead. The early return skips the
                // window refresh because StartPrivateVoice updates the windows itself.
                if (handsFree)
                {
                    if (!privateVoiceEnabled ||
                        !string.Equals(
                            privateVoiceTargetCoordinator.TargetUser,
                            user,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        StartPrivateVoiceForUser(
                            user,
                            GetPrivateVoiceWindowForTarget(
                                user));
                        return;
                    }

                    // For the user already in the call, the join is re-sent without force. If the
                    // registration signature is unchanged and the last private join went out under
                    // 5 seconds ago, TryReserveVoiceRegistration blocks it and no packet is sent.
                    SendPrivateVoiceJoin(false);
                }

                UpdatePrivateVoiceWindowState();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "MainPrivateHandsFreeChanged failed.",
                    ex);
            }
        }

        /// <summary>
        /// Starts room voice on the shared hardware. Any failure after the guards releases what was
        /// started, begins device recovery and tells the user.
        /// </summary>
        void StartVoice()
        {
            try
            {
                // The conference microphone and room voice are kept mutually exclusive, so room
                // voice refuses to start while the conference mic is on.
                if (cameraConferenceController != null &&
                    cameraConferenceController.MicrophoneOn)
                {
                    PlayErrorSound();
                    AddSystemMessage("Room voice cannot start while the Conference microphone is active. Turn Conference Hands Free/PTT off first.");
                    return;
                }

                if (!IsRoomSessionReadyForFeatures())
                {
                    AddSystemMessage("Wait for the room to be accepted before starting voice.");
                    return;
                }

                // A running private call is stopped first, so room voice never starts while
                // private voice still holds the microphone.
                StopPrivateVoice();

                int inputCount =
                    SafeGetInputDeviceCount();

                int outputCount =
                    SafeGetOutputDeviceCount();

                // With no input or output device, voice does not start, and the recovery monitor
                // is started with no exception attached.
                if (inputCount <= 0)
                {
                    PlayErrorSound();
                    AddSystemMessage("Voice start failed: no microphone input device found.");
                    BeginAudioDeviceRecovery(
                        "No microphone input device was available when voice started.",
                        null);
                    return;
                }

                if (outputCount <= 0)
                {
                    PlayErrorSound();
                    AddSystemMessage("Voice start failed: no speaker output device found.");
                    BeginAudioDeviceRecovery(
                        "No speaker output device was available when voice started.",
                        null);
                    return;
                }

                // After normalization the numbers are clamped once more. Input must be 0 to
                // count-1. Output may also be -1, NAudio's default wave mapper device. For
                // example, with 2 outputs a stored 5 becomes -1, and with 3 inputs a stored -2
                // becomes 0.
                NormalizeSelectedAudioDeviceNumbers(inputCount, outputCount);

                if (selectedInputDeviceNumber < 0 || selectedInputDeviceNumber >= inputCount)
                    selectedInputDeviceNumber = 0;

                if (selectedOutputDeviceNumber < -1 || selectedOutputDeviceNumber >= outputCount)
                    selectedOutputDeviceNumber = -1;

                // StopVoice clears any leftover room state before the restart. It only sends
                // ROOMVOICEOFF if voice was already enabled.
                StopVoice();
                SetRoomVoiceEnabled(true, "room voice started");
                // Push-to-talk is forced released so a key state left from earlier cannot transmit
                // as soon as capture begins.
                ForceReleaseRoomPushToTalk(
                    "room PTT released/reset");

                voicePacketCounter = 0;

                sharedVoiceHardware.Start(
                    Services.Configuration.EndpointConfigurationService.Current.ServerAddress,
                    Services.Configuration.EndpointConfigurationService.Current.VoicePort,
                    selectedInputDeviceNumber,
                    selectedOutputDeviceNumber,
                    voiceFormat);

                // Start can return without the hardware running. Throwing sends control to the
                // catch block, which tears down the partial start.
                if (!sharedVoiceHardware.IsRunning)
                    throw new InvalidOperationException("Voice hardware did not enter the running state.");

                audioDeviceRecoveryActive = false;
                StopAudioDeviceRecoveryMonitor();

                // The first join is forced, so the 15-second room heartbeat in
                // TryReserveVoiceRegistration cannot suppress it.
                SendVoiceJoin(true);

                voiceActiveUsers.Add(username);
                RefreshUserListDisplay();

                // The receive coordinator starts only after the hardware is running and the join
                // has been attempted.
                voiceReceiveCoordinator.Start();

                // Passive private receive is resumed, so incoming private audio can still arrive
                // while room voice runs.
                ResumePassivePrivateVoiceReceive();

                PlayVoiceOnSound();
                AddClientStatusMessage("Live voice enabled.");
                AddClientStatusMessage("Input: " + GetSelectedInputDeviceName());
                AddClientStatusMessage("Output: " + GetSelectedOutputDeviceName());

                if (openMicEnabled)
                    AddClientStatusMessage("Voice mode: Open Mic.");
                else
                    AddClientStatusMessage("Voice mode: Push To Talk.");

                SetVoiceMeter(0);
                UpdateVoiceButtons();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "StartVoice failed. Releasing partially initialized audio resources.",
                    ex);

                // StopVoice releases the partly started hardware and resets room flags, meters and
                // the user list before recovery starts.
                StopVoice();

                BeginAudioDeviceRecovery(
                    "Voice hardware could not start.",
                    ex);

                PlayErrorSound();
                AddSystemMessage("Voice could not start. Check the selected microphone and speaker, then try again.");
            }
        }

        /// <summary>
        /// Turns room voice off and resets its state. It is also used as cleanup before starts and
        /// after failures, so it must tolerate voice already being off.
        /// </summary>
        void StopVoice()
        {
            bool wasVoiceEnabled =
                voiceEnabled;

            // The returned task is not awaited, so local teardown does not wait on the network.
            // The async method catches its own timeout and errors.
            if (wasVoiceEnabled)
                SendRoomVoiceOffToServerAsync();

            SetRoomVoiceEnabled(false, "room voice stopped");
            ForceReleaseRoomPushToTalk(
                "room PTT released/reset");
            // The room microphone, speaker and UDP socket are released with room voice, so no
            // capture keeps running after voice off.
            StopSharedVoiceHardware();
            // The passive private transport is suspended and then resumed for receive only, which
            // leaves any passive private listener running without its transmit side. A running
            // private call owns that transport, so it is left working both ways.
            if (!privateVoiceEnabled)
            {
                SuspendPassivePrivateVoiceTransport();
                ResumePassivePrivateVoiceReceive();
            }

            // Meters, the now-talking name and its timestamp are reset so no stale speaker or
            // level remains after voice off.
            SetVoiceMeter(0);
            SetIncomingVoiceMeter(0);

            currentTalkingName = "";
            currentTalkingTime = DateTime.MinValue;
            UpdateNowTalkingText("None");

            voiceActiveUsers.Remove(username);
            RefreshUserListDisplay();

            UpdateVoiceButtons();
        }

        /// <summary>
        /// Handles private voice status text. Every message is logged, but only errors are shown to
        /// the user. An empty or whitespace message does nothing, which is why non-error messages
        /// only reach the log.
        /// </summary>
        void ReportPrivateVoiceFeedback(
            PrivateChatRuntimeWindow sourceWindow,
            string message,
            bool isError)
        {
            string clean;
            try
            {
                clean = (message ?? string.Empty).Trim();
                if (clean.Length == 0)
                    return;

                if (isError)
                    AppLogger.Warn("PRIVATE VOICE: " + clean);
                else
                    AppLogger.Info("PRIVATE VOICE: " + clean);
                if (!isError) return;

                // An error goes to the private window that raised it while that window's
                // dispatcher is still alive. Otherwise it falls back to a status line in the main
                // window.
                if (sourceWindow != null && sourceWindow.Dispatcher != null &&
                    !sourceWindow.Dispatcher.HasShutdownStarted && !sourceWindow.Dispatcher.HasShutdownFinished)
                {
                    Action safeShow = () =>
                    {
                        try
                        {
                            // The window is checked again inside the action because a queued
                            // action can run after the window has been hidden or closed.
                            if (!sourceWindow.IsLoaded || !sourceWindow.IsVisible) return;
                            ActionFeedbackService.Error(sourceWindow, clean);
                        }
                        catch (InvalidOperationException)
                        {
                            // The private chat window closed while voice feedback was in flight.
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Private voice PM feedback failed.", ex);
                        }
                    };

                    // On the window's own thread the feedback is shown at once. From any other
                    // thread it is queued at Background priority.
                    if (sourceWindow.Dispatcher.CheckAccess()) safeShow();
                    else sourceWindow.Dispatcher.BeginInvoke(
                        safeShow,
                        System.Windows.Threading.DispatcherPriority.Background);
                    return;
                }
                AddClientStatusMessage(clean);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "ReportPrivateVoiceFeedback failed.",
                    ex);
            }
        }

        /// <summary>
        /// Starts or refreshes a private call with targetUser. Any exception tears the call down
        /// and marks sourceWindow as FAILED.
        /// </summary>
        void StartPrivateVoice(
            string targetUser,
            PrivateChatRuntimeWindow sourceWindow)
        {
            try
            {
                // This check runs before the target is cleaned, so it reports even for a blank
                // target.
                if (cameraConferenceController != null &&
                    cameraConferenceController.MicrophoneOn)
                {
                    PlayErrorSound();
                    ReportPrivateVoiceFeedback(sourceWindow, "Private voice cannot start while the Conference microphone is active. Turn Conference Hands Free/PTT off first.", true);
                    if (sourceWindow != null)
                        sourceWindow.SetPrivateVoiceState(false, false, false, "PRIVATE VOICE: CONFERENCE MIC ACTIVE");
                    return;
                }

                targetUser =
                    CleanUserDisplayName(targetUser);

                if (string.IsNullOrWhiteSpace(targetUser))
                    return;

                if (!IsRoomSessionReadyForFeatures())
                {
                    PlayErrorSound();
                    ReportPrivateVoiceFeedback(sourceWindow, "Wait for the room to be accepted before using private voice.", true);
                    if (sourceWindow != null)
                        sourceWindow.SetPrivateVoiceState(false, false, false, "PRIVATE VOICE: JOIN ROOM FIRST");
                    return;
                }

                // The device count is read live from NAudio here, not through the safe-count
                // helpers StartVoice uses.
                if (WaveInEvent.DeviceCount <= 0)
                {
                    PlayErrorSound();

                    ReportPrivateVoiceFeedback(sourceWindow, "Private voice failed: no microphone input device found.", true);

                    if (sourceWindow != null)
                    {
                        sourceWindow.SetPrivateVoiceState(
                            false,
                            false,
                            false,
                            "PRIVATE VOICE: NO MIC");
                    }

                    return;
                }

                // Hands-free comes from the saved preference, and push-to-talk counts only when it
                // is held and hands-free is off. For example, preference true with push-to-talk
                // held gives hands-free true and push-to-talk false.
                bool handsFreeWanted =
                    PrivateHandsFreePreference;

                bool pushToTalkWanted =
                    privatePushToTalkHeld &&
                    !handsFreeWanted;

                if (!handsFreeWanted &&
                    !pushToTalkWanted)
                {
                    pushToTalkWanted = false;
                }

                // Refresh path: if the call is already on with this same target and the dedicated
                // transport has a running microphone and socket, only the window binding, wiring
                // and mode are updated. No teardown happens and no new join is sent.
                if (privateVoiceEnabled &&
                    string.Equals(
                        privateVoiceTargetCoordinator.TargetUser,
                        targetUser,
                        StringComparison.OrdinalIgnoreCase) &&
                    passivePrivateVoiceHardware.IsRunning &&
                    passivePrivateVoiceHardware.UdpClient != null &&
                    passivePrivateVoiceHardware.Microphone != null)
                {
                    privateVoiceTargetCoordinator.SetTarget(
                        targetUser,
                        sourceWindow ?? GetPrivateVoiceWindowForTarget(targetUser));

                    WirePrivateVoiceEvents(
                        privateVoiceTargetCoordinator.ActiveWindow,
                        targetUser);

                    if (privateVoiceTargetCoordinator.ActiveWindow != null)
                        privateVoiceTargetCoordinator.ActiveWindow.EnsurePrivateVoiceControlWiringPublic();

                    SetPrivateVoiceMode(
                        true,
                        handsFreeWanted,
                        pushToTalkWanted,
                        "private voice mode refreshed");

                    UpdatePrivateVoiceWindowState();

                    return;
                }

                // Full start: room voice is stopped, any other private call is stopped, and the
                // passive listener is suspended before the dedicated transmit transport is
                // started.
                StopVoice();

                if (privateVoiceEnabled)
                    StopPrivateVoice();

                SuspendPassivePrivateVoiceTransport();

                // Device numbers are clamped against live NAudio counts. Output -1 selects the
                // default mapper.
                if (selectedInputDeviceNumber < 0 ||
                    selectedInputDeviceNumber >= WaveInEvent.DeviceCount)
                {
                    selectedInputDeviceNumber = 0;
                }

                if (selectedOutputDeviceNumber < -1 ||
                    selectedOutputDeviceNumber >= WaveOut.DeviceCount)
                {
                    selectedOutputDeviceNumber = -1;
                }

                SetPrivateVoiceMode(
                    true,
                    handsFreeWanted,
                    pushToTalkWanted,
                    "private voice started");

                privateVoicePacketCounter = 0;

                // When the request came from no window, the target's existing window is looked up
                // so state can still be shown somewhere.
                privateVoiceTargetCoordinator.SetTarget(
                    targetUser,
                    sourceWindow ?? GetPrivateVoiceWindowForTarget(targetUser));

                ApplyPrivateVoiceStateToWindow(
                    privateVoiceTargetCoordinator.ActiveWindow,
                    "PRIVATE VOICE: STARTING...");

                StartDedicatedPrivateVoiceTransmitTransport(
                    selectedInputDeviceNumber,
                    selectedOutputDeviceNumber,
                    true);

                // A transport without both a microphone and a socket counts as a failed start. The
                // throw sends control to the catch block, which runs StopPrivateVoice.
                if (passivePrivateVoiceHardware.Microphone == null ||
                    passivePrivateVoiceHardware.UdpClient == null)
                {
                    throw new InvalidOperationException(
                        "The dedicated private voice capture/network transport is incomplete.");
                }

                AppLogger.Info(
                    "PRIVATE VOICE PRO: capture device " +
                    selectedInputDeviceNumber +
                    ", output device " +
                    selectedOutputDeviceNumber +
                    ", target " +
                    targetUser +
                    ".");

                // The first private join is forced past the 5-second private heartbeat.
                SendPrivateVoiceJoin(true);

                voiceActiveUsers.Add(username);
                RefreshUserListDisplay();

                ApplyPrivateVoiceStateToWindow(
                    privateVoiceTargetCoordinator.ActiveWindow,
                    privateHandsFreeEnabled
                        ? "PRIVATE VOICE: HANDS FREE"
                        : privatePushToTalkHeld
                            ? "PRIVATE VOICE: TALKING"
                            : "PRIVATE VOICE: READY / HOLD PTT");

                PlayVoiceOnSound();
                // Because this message is not flagged as an error, ReportPrivateVoiceFeedback only
                // logs it.
                ReportPrivateVoiceFeedback(privateVoiceTargetCoordinator.ActiveWindow ?? sourceWindow, "Private voice enabled with " + targetUser + ". Room voice is paused while private voice is active.", false);

                SetVoiceMeter(0);
                UpdateVoiceButtons();
                UpdatePrivateVoiceWindowState();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "StartPrivateVoice failed. Releasing partially initialized audio resources.",
                    ex);

                StopPrivateVoice();

                PlayErrorSound();

                ReportPrivateVoiceFeedback(sourceWindow, "Private voice could not start. Check the selected microphone and speaker, then try again.", true);

                if (sourceWindow != null)
                {
                    sourceWindow.SetPrivateVoiceState(
                        false,
                        false,
                        false,
                        "PRIVATE VOICE: FAILED");

                    sourceWindow.AddMessage(
                        "[SYSTEM] Private voice could not start. Check your audio devices and try again.");
                }
            }
        }

        /// <summary>
        /// Ends the private call and keeps the dedicated transport receiving. The values captured
        /// at the top are read before the coordinator is cleared.
        /// </summary>
        void StopPrivateVoice()
        {
            bool wasEnabled = privateVoiceEnabled;
            PrivateChatRuntimeWindow target =
                privateVoiceTargetCoordinator.ActiveWindow;
            string targetUser =
                privateVoiceTargetCoordinator.TargetUser;
            // When the active window is still usable, the call's target and window become the
            // passive listener's target. In that case PRIVATEVOICEOFF is not sent. The off packet
            // goes out, without being awaited, only when there is no reusable window and a call
            // was on.
            bool reuseWindow =
                target != null &&
                !string.IsNullOrWhiteSpace(targetUser) &&
                target.Dispatcher != null &&
                !target.Dispatcher.HasShutdownStarted &&
                !target.Dispatcher.HasShutdownFinished;

            if (reuseWindow)
            {
                passivePrivateVoiceEnabled = true;
                passivePrivateVoiceTarget = targetUser;
                passivePrivateVoiceWindow = target;
            }
            else if (wasEnabled)
            {
                SendPrivateVoiceOffToServerAsync();
            }

            SetPrivateVoiceMode(false, false, false, "private voice stopped");
            SetPrivateLocalVoiceMeter(0);
            privateVoiceTargetCoordinator.Clear();
            privateVoicePacketCounter = 0;
            // The dedicated transport is suspended and then resumed for receive only, so the
            // microphone side stops while passive listening continues.
            SuspendPassivePrivateVoiceTransport();
            ResumePassivePrivateVoiceReceive();

            if (target != null)
            {
                target.SetPrivateVoiceState(
                    false,
                    false,
                    false,
                    "PRIVATE VOICE: OFF");
                target.SetPrivateVoiceMeter(0);
                target.SetPrivateIncomingVoiceMeter(0);
            }

            // The off sound and message appear only if a call was on, so the many cleanup calls
            // made while private voice is already off stay silent.
            if (wasEnabled)
            {
                PlayVoiceOffSound();
                AddClientStatusMessage("Private voice disabled.");
            }

            // Every open private chat window is reset to OFF, not just the target's, so no other
            // window keeps showing a live state. An error in this loop is logged and the rest of
            // the stop continues.
            try
            {
                foreach (PrivateChatRuntimeWindow win in privateChatWindows.Values)
                {
                    if (win != null)
                    {
                        win.SetPrivateVoiceState(false, false, false,
                            "PRIVATE VOICE: OFF");

                        win.SetPrivateVoiceMeter(0);
                        win.SetPrivateIncomingVoiceMeter(0);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "StopPrivateVoice failed.",
                    ex);
            }

            SetVoiceMeter(0);

            voiceActiveUsers.Remove(username);
            RefreshUserListDisplay();
            UpdateVoiceButtons();
        }

        /// <summary>
        /// Handles a hardware fault, which may be raised off the UI thread.
        /// voiceHardwareFaultHandling acts as a gate: a second fault that arrives while one is
        /// queued or being handled is dropped.
        /// </summary>
        void SharedVoiceHardware_HardwareFaulted(
            object sender,
            VoiceHardwareFaultEventArgs e)
        {
            if (Interlocked.Exchange(ref voiceHardwareFaultHandling, 1) != 0)
                return;

            Action faulted = () =>
            {
                try
                {
                    bool roomWasEnabled = voiceEnabled;
                    bool privateWasEnabled = privateVoiceEnabled;
                    PrivateChatRuntimeWindow privateWindow =
                        privateWasEnabled
                            ? privateVoiceTargetCoordinator.ActiveWindow
                            : null;

                    // Only one teardown runs. A private call takes precedence, then room voice. If
                    // neither was on, just the shared hardware is stopped.
                    if (privateWasEnabled)
                        StopPrivateVoice();
                    else if (roomWasEnabled)
                        StopVoice();
                    else
                        StopSharedVoiceHardware();

                    // A null event argument still produces a generic message, with no exception
                    // attached.
                    string detail =
                        e == null
                            ? "Voice hardware stopped unexpectedly."
                            : e.Message;

                    Exception cause =
                        e == null
                            ? null
                            : e.Exception;

                    AppLogger.Error(
                        detail,
                        cause);

                    BeginAudioDeviceRecovery(
                        detail,
                        cause);

                    PlayErrorSound();

                    // For a private call the notice goes to that call's window. Otherwise it
                    // becomes a system message in the main window.
                    if (privateWasEnabled)
                    {
                        ReportPrivateVoiceFeedback(privateWindow, detail + " Voice was forced Off and device recovery has started.", true);
                    }
                    else
                    {
                        AddSystemMessage(detail + " Voice was forced Off and device recovery has started.");
                    }

                    SetVoiceMeter(0);
                    SetIncomingVoiceMeter(0);
                    SetPrivateIncomingVoiceMeter(0);

                    UpdateVoiceButtons();
                    UpdatePrivateVoiceWindowState();
                }
                finally
                {
                    // The gate is reopened in finally, so a later fault is handled even if this
                    // handling throws.
                    Interlocked.Exchange(
                        ref voiceHardwareFaultHandling,
                        0);
                }
            };

            // During shutdown nothing is queued, and the gate is reopened here because the finally
            // block inside the action will never run.
            if (Dispatcher.HasShutdownStarted ||
                Dispatcher.HasShutdownFinished)
            {
                Interlocked.Exchange(
                    ref voiceHardwareFaultHandling,
                    0);

                return;
            }

            // Send is the dispatcher's highest priority, so the forced stop runs ahead of other
            // queued UI work.
            Dispatcher.BeginInvoke(
                faulted,
                System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// The receive coordinator is stopped before the shared hardware it reads from. A null
        /// coordinator is skipped.
        /// </summary>
        void StopSharedVoiceHardware()
        {
            if (voiceReceiveCoordinator != null)
                voiceReceiveCoordinator.Stop();

            sharedVoiceHardware.Stop();
        }

        /// <summary>
        /// Sends ROOMVOICEOFF with a 500 ms timeout when the connection is active and a writer
        /// exists. A timeout arrives as OperationCanceledException, and it and every other error
        /// are logged as warnings, so callers that do not await the task never see an exception.
        /// </summary>
        private async Task SendRoomVoiceOffToServerAsync()
        {
            try
            {
                if (!IsConnectionActive(CurrentConnectionRoomState) ||
                    writer == null)
                {
                    return;
                }

                await SendCurrentServerPacketWithTimeoutAsync(
                    "ROOMVOICEOFF|",
                    500);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("ROOMVOICEOFF packet timed out; local room voice shutdown continued.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ROOMVOICEOFF packet could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as the room-off packet, with the VOICEOFF command and the same 500 ms
        /// timeout.
        /// </summary>
        private async Task SendVoiceOffToServerAsync()
        {
            try
            {
                if (!IsConnectionActive(CurrentConnectionRoomState) ||
                    writer == null)
                {
                    return;
                }

                await SendCurrentServerPacketWithTimeoutAsync(
                    "VOICEOFF|",
                    500);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("VOICEOFF packet timed out; local voice shutdown continued.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("VOICEOFF packet could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern, sending PRIVATEVOICEOFF. StopPrivateVoice sends it only when the call is
        /// not handed to a passive listener.
        /// </summary>
        private async Task SendPrivateVoiceOffToServerAsync()
        {
            try
            {
                if (!IsConnectionActive(CurrentConnectionRoomState) ||
                    writer == null)
                {
                    return;
                }

                await SendCurrentServerPacketWithTimeoutAsync(
                    "PRIVATEVOICEOFF|",
                    500);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("PRIVATEVOICEOFF packet timed out; local private voice shutdown continued.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("PRIVATEVOICEOFF packet could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a join may be sent and records it before sending. Room and private modes
        /// each keep their own last signature and time. A send is allowed if forced, if the
        /// signature changed, if nothing was recorded, or if the heartbeat passed: 5 seconds for
        /// private and 15 for room. For example, a room join with the same signature sent 10
        /// seconds ago is refused, while at 20 seconds it is allowed and the time updates. The lock
        /// keeps the check and the update together for concurrent callers.
        /// </summary>
        bool TryReserveVoiceRegistration(bool isPrivate, string signature, bool force)
        {
            if (string.IsNullOrWhiteSpace(signature)) return false;
            lock (voiceRegistrationSync)
            {
                DateTime nowUtc = DateTime.UtcNow;
                string lastSignature = isPrivate ? lastPrivateVoiceRegistrationSignature : lastRoomVoiceRegistrationSignature;
                DateTime last = isPrivate ? lastPrivateVoiceRegistrationUtc : lastRoomVoiceRegistrationUtc;
                bool changed = !string.Equals(lastSignature, signature, StringComparison.Ordinal);
                double heartbeat = isPrivate ? 5d : 15d;
                if (!force && !changed && last != DateTime.MinValue && (nowUtc - last).TotalSeconds < heartbeat) return false;
                if (isPrivate) { lastPrivateVoiceRegistrationSignature = signature; lastPrivateVoiceRegistrationUtc = nowUtc; }
                else { lastRoomVoiceRegistrationSignature = signature; lastRoomVoiceRegistrationUtc = nowUtc; }
                return true;
            }
        }

        /// <summary>
        /// Undoes a reservation after a failed send by setting the time to MinValue, so the next
        /// unforced attempt goes out at once. It only acts while the stored signature still
        /// matches, so a newer reservation with a different signature is left in place.
        /// </summary>
        void RollBackVoiceRegistrationReservation(bool isPrivate, string signature)
        {
            lock (voiceRegistrationSync)
            {
                if (isPrivate)
                {
                    if (string.Equals(lastPrivateVoiceRegistrationSignature, signature, StringComparison.Ordinal))
                        lastPrivateVoiceRegistrationUtc = DateTime.MinValue;
                }
                else if (string.Equals(lastRoomVoiceRegistrationSignature, signature, StringComparison.Ordinal))
                {
                    lastRoomVoiceRegistrationUtc = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Registers this client's room voice endpoint with the server over the shared UDP
        /// transport.
        /// </summary>
        void SendVoiceJoin(bool force = false)
        {
            try
            {
                if (!voiceEnabled || voiceUdpClient == null)
                    return;

                string cleanUsername = CleanNetworkText(username);
                string cleanRoom = CleanNetworkText(roomName);
                string cleanToken = CleanNetworkText(voiceAuthToken);
                // Without an authenticated token, no join is attempted and nothing is reserved, so
                // the first join after the token arrives is not held back by the heartbeat.
                if (string.IsNullOrWhiteSpace(cleanToken))
                {
                    AppLogger.Warn("Room voice join deferred until the authenticated voice token arrives.");
                    return;
                }
                // The signature joins name, room and token, so a change to any one of them sends a
                // new join immediately.
                string signature = cleanUsername + "|" + cleanRoom + "|" + cleanToken;
                if (!TryReserveVoiceRegistration(false, signature, force))
                    return;

                string sessionId = VoicePacketCrypto.GetSessionId(cleanToken);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    RollBackVoiceRegistrationReservation(false, signature);
                    AppLogger.Warn("Room voice join session epoch could not be derived.");
                    return;
                }
                // The shared sequence is incremented atomically and formatted with the invariant
                // culture, so the digits are never localized.
                long seq = Interlocked.Increment(ref voiceSequence);
                string joinPacket =
                    "VJOIN|" +
                    cleanUsername + "|" +
                    cleanRoom + "|" +
                    sessionId + "|" +
                    seq.ToString(
                        CultureInfo.InvariantCulture);

                // The join text travels as the header of an encrypted packet with a one-byte
                // payload, keyed by the voice token. Every failure after the reservation rolls it
                // back.
                byte[] probePayload = new byte[] { 1 };
                if (!VoicePacketCrypto.TryEncryptPacket(joinPacket, probePayload, 0, probePayload.Length, cleanToken, out byte[] encryptedJoin))
                {
                    RollBackVoiceRegistrationReservation(false, signature);
                    AppLogger.Warn("Room voice join packet encryption failed.");
                    return;
                }

                if (!sharedVoiceHardware.TrySend(encryptedJoin, encryptedJoin.Length))
                {
                    RollBackVoiceRegistrationReservation(false, signature);
                    AppLogger.Warn("Room voice join packet was not sent because the voice transport is unavailable.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "SendVoiceJoin failed.",
                    ex);
            }
        }

        /// <summary>
        /// Re-sends the private join only while a call is on, for the coordinator's current window
        /// and target.
        /// </summary>
        void SendPrivateVoiceJoin(bool force = false)
        {
            if (privateVoiceEnabled)
                SendPrivateVoiceJoin(privateVoiceTargetCoordinator.ActiveWindow, privateVoiceTargetCoordinator.TargetUser, force);
        }

        /// <summary>
        /// VPJOIN from the dedicated private socket, for the call's target or for the passive
        /// listener's target.
        /// </summary>
        void SendPrivateVoiceJoin(PrivateChatRuntimeWindow targetWindow, string targetUser, bool force)
        {
            // Requires the dedicated private socket. A blank target or token returns silently, and
            // unlike the room join it does not log.
            try
            {
                if (passivePrivateVoiceHardware.UdpClient == null)
                    return;

                string cleanUsername =
                    CleanNetworkText(username);

                string cleanTargetUser =
                    CleanPrivateVoiceNetworkTargetV95(
                        GetPrivateVoiceNetworkTargetV92(
                            targetWindow,
                            targetUser));

                string cleanRoom =
                    CleanNetworkText(roomName);

                string cleanToken =
                    CleanNetworkText(voiceAuthToken);

                if (string.IsNullOrWhiteSpace(cleanTargetUser) ||
                    string.IsNullOrWhiteSpace(cleanToken))
                    return;

                // The target is part of the signature, so switching private target sends a fresh
                // join at once instead of waiting for the heartbeat.
                string signature =
                    cleanUsername + "|" +
                    cleanTargetUser + "|" +
                    cleanRoom + "|" +
                    cleanToken;
                if (!TryReserveVoiceRegistration(true, signature, force))
                    return;

                string sessionId = VoicePacketCrypto.GetSessionId(cleanToken);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    RollBackVoiceRegistrationReservation(true, signature);
                    AppLogger.Warn("Private voice join session epoch could not be derived.");
                    return;
                }
                // The sequence comes from privateVoiceSessionState, not the room counter, and the
                // Opus48 join suffix is appended after it.
                long seq = privateVoiceSessionState.NextPacketSequence();
                string joinPacket =
                    "VPJOIN|" +
                    cleanUsername + "|" +
                    cleanTargetUser + "|" +
                    cleanRoom + "|" +
                    sessionId + "|" +
                    seq.ToString(CultureInfo.InvariantCulture) +
                    GetPrivateVoiceOpus48JoinSuffix();

                byte[] probePayload =
                    new byte[] { 1 };

                if (!VoicePacketCrypto.TryEncryptPacket(joinPacket, probePayload, 0, probePayload.Length, cleanToken, out byte[] encryptedJoin))
                {
                    RollBackVoiceRegistrationReservation(true, signature);
                    AppLogger.Warn("Private voice join packet encryption failed.");
                    return;
                }

                // The join goes out on the dedicated private transport. A failed send rolls back
                // the reservation so the next attempt is not delayed.
                if (!passivePrivateVoiceHardware.TrySend(encryptedJoin, encryptedJoin.Length))
                {
                    RollBackVoiceRegistrationReservation(true, signature);
                    AppLogger.Warn("Private voice join packet was not sent because the dedicated private transport is unavailable.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "SendPrivateVoiceJoin failed.",
                    ex);
            }
        }

    /// <summary>
    /// Microphone capture callback. Each buffer goes to at most one handler, and any path that
    /// sends nothing sets the meter to zero.
    /// </summary>
    void WaveIn_DataAvailable(
            object sender,
            WaveInEventArgs e)
        {
            try
            {
                // Buffers rejected by VoiceService.HasValidMicData are dropped. Even private audio
                // also requires voiceUdpClient to be set.
                if (e == null ||
                    !VoiceService.HasValidMicData(
                        e.Buffer,
                        e.BytesRecorded))
                {
                    SetVoiceMeter(0);
                    return;
                }

                if (voiceUdpClient == null)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // Private voice takes precedence over room voice, so a buffer is never sent to
                // both.
                if (privateVoiceEnabled)
                {
                    HandlePrivateVoiceMicData(e);
                    return;
                }

                if (voiceEnabled)
                {
                    HandleRoomVoiceMicData(e);
                    return;
                }

                SetVoiceMeter(0);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the meter reset, so a bad buffer does not propagate
                // out of the capture callback.
                AppLogger.Error(
                    "WaveIn_DataAvailable failed.",
                    ex);

                SetVoiceMeter(0);
            }
        }
    }
}
