/*
 * Watches for audio devices to come back, drives the voice level meters and the "now talking"
 * display, and handles the room voice buttons. Three timers share state through fields of this
 * window. The recovery timer polls the NAudio device counts and stops itself after two steady
 * polls with both a microphone and a speaker present; it never restarts voice itself. The
 * talking-icon timer expires speakers older than 1400 ms and re-sends voice join messages. The
 * meter-decay timer zeroes a meter that has had no level update for 280 ms.
 */
using Concentus.Enums;
using Concentus.Structs;
using Emoji.Wpf;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Newtonsoft.Json;
using NAudio.Wave;
using SIPSorcery.Media;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ObneBex
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private void AudioDeviceRecoveryTimer_Tick(object sender, EventArgs e)
        {
            // Returns before touching any state if a previous tick is still running or the window
            // or dispatcher is shutting down, so one tick never overlaps another or runs during
            // teardown.
            if (audioDeviceRecoveryTickInProgress || applicationShutdownCoordinator.IsRunning || applicationShutdownCoordinator.IsComplete || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // The flag is set before the try so the finally block clears it on every path,
            // including the early returns and a caught exception.
            audioDeviceRecoveryTickInProgress = true;
            try
            {
                // If recovery was turned off elsewhere but the timer still fires, the timer is
                // stopped here instead of polling.
                if (!audioDeviceRecoveryActive)
                {
                    StopAudioDeviceRecoveryMonitor();
                    return;
                }

                int inputCount = SafeGetInputDeviceCount();
                int outputCount = SafeGetOutputDeviceCount();
                // Any change in either count resets the stable-poll counter, so readiness needs
                // the device catalog to stay the same for consecutive ticks.
                bool changed = inputCount != audioDeviceRecoveryLastInputCount || outputCount != audioDeviceRecoveryLastOutputCount;
                if (changed)
                {
                    audioDeviceRecoveryLastInputCount = inputCount;
                    audioDeviceRecoveryLastOutputCount = outputCount;
                    audioDeviceRecoveryStablePolls = 0;
                    // Clamps the saved device indices against the new counts right away, so the
                    // log line and the message after it report valid selections.
                    NormalizeSelectedAudioDeviceNumbers(inputCount, outputCount);
                    AppLogger.Info("Audio device catalog changed during recovery. generation=" + audioDeviceRecoveryGeneration + ", inputs=" + inputCount + ", outputs=" + outputCount + ", selectedInput=" + selectedInputDeviceNumber + ", selectedOutput=" + selectedOutputDeviceNumber);
                    AddSystemMessage("Audio devices changed: " + inputCount + " microphone(s), " + outputCount + " speaker output(s). Voice remains Off for safety.");
                }

                bool hasMicrophone = inputCount > 0;
                bool hasSpeaker = outputCount > 0;
                // Missing either device type cancels progress toward readiness; both must be
                // present together.
                if (!hasMicrophone || !hasSpeaker)
                {
                    audioDeviceRecoveryStablePolls = 0;
                    return;
                }

                // Example: devices reappear on tick A, so changed resets the counter to 0, this
                // line raises it to 1, and the tick returns; on tick B the counts are unchanged,
                // the counter reaches 2, and recovery completes.
                audioDeviceRecoveryStablePolls++;
                if (audioDeviceRecoveryStablePolls < 2)
                {
                    return;
                }

                // The generation is copied before the monitor stops so the completion log names
                // the recovery that just finished.
                int completedGeneration = audioDeviceRecoveryGeneration;
                audioDeviceRecoveryActive = false;
                // The monitor stops itself here, so the completion steps below run once for each
                // recovery.
                StopAudioDeviceRecoveryMonitor();
                NormalizeSelectedAudioDeviceNumbers(inputCount, outputCount);
                UpdateVoiceButtons();
                UpdatePrivateVoiceWindowState();
                AppLogger.Info("Audio device recovery ready. generation=" + completedGeneration + ", inputs=" + inputCount + ", outputs=" + outputCount + ", selectedInput=" + selectedInputDeviceNumber + ", selectedOutput=" + selectedOutputDeviceNumber + ". Voice intentionally remains Off until user restart.");
                PlayVoiceOnSound();
                AddSystemMessage("Microphone and speaker devices are available again. Voice remains Off—open Sound Settings to confirm the devices, then turn voice back on.");
            }
            catch (Exception ex)
            {
                // An exception is logged and swallowed; the timer is not stopped, so the next tick
                // tries again.
                AppLogger.Error("Audio device recovery monitor failed safely.", ex);
            }
            finally
            {
                audioDeviceRecoveryTickInProgress = false;
            }
        }

        /// <summary>
        /// Input indices fall back to 0. Output indices fall back to -1, which in NAudio's WaveOut
        /// numbering is the default mapper, so -1 through outputCount-1 are kept. Example: with
        /// outputCount 2, a selected output of 3 becomes -1, and -1 stays as it is.
        /// </summary>
        private void NormalizeSelectedAudioDeviceNumbers(int inputCount, int outputCount)
        {
            if (inputCount <= 0)
            {
                selectedInputDeviceNumber = 0;
            }
            else if (selectedInputDeviceNumber < 0 || selectedInputDeviceNumber >= inputCount)
            {
                selectedInputDeviceNumber = 0;
            }

            if (outputCount <= 0)
            {
                selectedOutputDeviceNumber = -1;
            }
            else if (selectedOutputDeviceNumber < -1 || selectedOutputDeviceNumber >= outputCount)
            {
                selectedOutputDeviceNumber = -1;
            }
        }

        private static int SafeGetInputDeviceCount()
        {
            try
            {
                // Math.Max keeps the count from going negative. A failed read returns 0, which the
                // tick treats as a missing device and so resets its stable-poll count.
                return Math.Max(0, WaveInEvent.DeviceCount);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reading microphone device count failed during recovery.", ex);
                return 0;
            }
        }

        private static int SafeGetOutputDeviceCount()
        {
            try
            {
                // Same handling as the input count: the result is clamped to zero or more, and 0
                // is returned on failure.
                return Math.Max(0, WaveOut.DeviceCount);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reading speaker device count failed during recovery.", ex);
                return 0;
            }
        }

        /// <summary>
        /// Resets the flags and counter and stops the timer but keeps the instance and its Tick
        /// handler, so recovery can start again later; disposal is a separate step.
        /// </summary>
        private void StopAudioDeviceRecoveryMonitor()
        {
            audioDeviceRecoveryActive = false;
            // Clearing this flag matters when stop is called from outside a tick; inside a tick
            // the finally block clears it again anyway.
            audioDeviceRecoveryTickInProgress = false;
            audioDeviceRecoveryStablePolls = 0;
            if (audioDeviceRecoveryTimer == null)
            {
                return;
            }

            try
            {
                audioDeviceRecoveryTimer.Stop();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Stopping audio-device recovery timer failed.", ex);
            }
        }

        /// <summary>
        /// Stops first, then detaches the handler and drops the timer reference, so a later stop
        /// call only resets the fields.
        /// </summary>
        private void DisposeAudioDeviceRecoveryMonitor()
        {
            StopAudioDeviceRecoveryMonitor();
            if (audioDeviceRecoveryTimer == null)
            {
                return;
            }

            try
            {
                audioDeviceRecoveryTimer.Tick -= AudioDeviceRecoveryTimer_Tick;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Detaching audio-device recovery timer failed.", ex);
            }

            audioDeviceRecoveryTimer = null;
        }

        private void PlayVoiceOnSound()
        {
            PlayAppSound("voice_on.wav");
        }

        private void PlayVoiceOffSound()
        {
            PlayAppSound("voice_off.wav");
        }

        private void InitializeAudioDevicesAfterLoaded()
        {
            try
            {
                if (VoiceToggleButton != null)
                {
                    VoiceToggleButton.IsEnabled = true;
                }

                // The status text is filled only when empty, so a status already written before
                // load is not overwritten.
                if (VoiceStatusText != null && string.IsNullOrWhiteSpace(VoiceStatusText.Text))
                {
                    VoiceStatusText.Text = "Voice ready";
                }

                if (VoiceLevelText != null)
                {
                    VoiceLevelText.Text = "0%";
                }

                if (IncomingVoiceLevelText != null)
                {
                    IncomingVoiceLevelText.Text = "0%";
                }

                if (VoiceLevelFill != null)
                {
                    VoiceLevelFill.Width = 0;
                }

                if (IncomingVoiceLevelFill != null)
                {
                    IncomingVoiceLevelFill.Width = 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("InitializeAudioDevicesAfterLoaded failed.", ex);
            }
        }

        private void ResetMainVoiceMeterVisualsToZero()
        {
            if (VoiceLevelText != null)
            {
                VoiceLevelText.Text = "0%";
            }

            if (IncomingVoiceLevelText != null)
            {
                IncomingVoiceLevelText.Text = "0%";
            }

            if (VoiceLevelFill != null)
            {
                // Passing null removes any running width animation; without it the animated value
                // would take precedence over the zero width set next.
                VoiceLevelFill.BeginAnimation(FrameworkElement.WidthProperty, null);
                VoiceLevelFill.Width = 0;
            }

            if (IncomingVoiceLevelFill != null)
            {
                IncomingVoiceLevelFill.BeginAnimation(FrameworkElement.WidthProperty, null);
                IncomingVoiceLevelFill.Width = 0;
            }
        }

        private void TalkingIconTimer_Tick(object sender, EventArgs e)
        {
            bool changed = false;
            DateTime now = DateTime.Now;

            // Expired keys are gathered first because removing entries from the dictionary while
            // enumerating it would throw.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in talkingUsers)
            {
                // Example: a user last heard at 12.000 s with now at 13.500 s is 1500 ms old,
                // which exceeds 1400, so the user is removed.
                if ((now - kv.Value).TotalMilliseconds > 1400)
                {
                    expired.Add(kv.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                talkingUsers.Remove(expired[i]);
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(currentTalkingName))
            {
                // The single "current talker" uses the same 1400 ms window; when it lapses, the
                // label and the incoming meter are both cleared.
                if ((now - currentTalkingTime).TotalMilliseconds > 1400)
                {
                    currentTalkingName = "";
                    UpdateNowTalkingText("None");
                    SetIncomingVoiceMeter(0);
                }
            }

            PrivateChatRuntimeWindow privateReceiveWindow = GetEffectivePrivateVoiceReceiveWindow();
            // The private incoming meter is zeroed only when a receive window exists and either
            // private voice or passive receiving is active.
            if (privateReceiveWindow != null && (privateVoiceEnabled || IsPassivePrivateVoiceReceiveEnabled()))
            {
                if ((now - lastPrivateIncomingVoiceLevelTime).TotalMilliseconds > 1400)
                {
                    privateReceiveWindow.SetPrivateIncomingVoiceMeter(0);
                }
            }

            // SendVoiceJoin(false) is called on every tick while voice is on, so this timer also
            // paces those join messages.
            if (voiceEnabled)
            {
                SendVoiceJoin(false);
            }

            if (privateVoiceEnabled)
            {
                SendPrivateVoiceJoin(false);
            }
            else
            {
                // Passive private receive is maintained only when private voice is off; the two
                // paths are exclusive on each tick.
                MaintainPassivePrivateVoiceReceive();
            }

            // The user list is redrawn only when at least one talker expired, not on every tick.
            if (changed)
            {
                RefreshUserListDisplay();
            }
        }

        private void VoiceMeterDecayTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                DateTime now = DateTime.Now;

                // Example: the mic level is 60 and the last update was 300 ms ago, so 300 exceeds
                // 280 and the meter drops to 0. Otherwise the fill width is applied again for the
                // current percent.
                if (currentMicLevelPercent > 0 && (now - lastOutgoingVoiceLevelTime).TotalMilliseconds > 280)
                {
                    SetVoiceMeter(0);
                }
                else
                {
                    SetMainVoiceMeterFillWidth(VoiceLevelBar, VoiceLevelFill, currentMicLevelPercent);
                }

                if (currentIncomingLevelPercent > 0 && (now - lastIncomingVoiceLevelTime).TotalMilliseconds > 280)
                {
                    SetIncomingVoiceMeter(0);
                }
                else
                {
                    SetMainVoiceMeterFillWidth(IncomingVoiceLevelBar, IncomingVoiceLevelFill, currentIncomingLevelPercent);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("VoiceMeterDecayTimer_Tick failed.", ex);
            }
        }

        private void UpdateNowTalkingText(string talkingName)
        {
            try
            {
                if (NowTalkingText == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(talkingName))
                {
                    talkingName = "None";
                }

                // Blank input was turned into "None" above, so empty, whitespace and any casing of
                // "none" all show the idle text and colour.
                if (string.Equals(talkingName, "None", StringComparison.OrdinalIgnoreCase))
                {
                    NowTalkingText.Text = "NOW TALKING: NONE";
                    NowTalkingText.Foreground = new SolidColorBrush(Color.FromRgb(239, 255, 255));
                }
                else
                {
                    NowTalkingText.Text = "NOW TALKING: " + talkingName;
                    NowTalkingText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 170)));
                }

                // Presence visuals get the normalized name, so they also see "None" for an empty
                // input.
                UpdateVoicePresenceVisuals(talkingName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdateNowTalkingText failed.", ex);
            }
        }

        private void VoiceToggleButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();

            // Two guards stop repeated toggles: a click during a running toggle gets a message,
            // and a click within 500 ms of the last accepted one is silently ignored.
            if (roomVoiceToggleInProgress)
            {
                AddSystemMessage("Voice is already changing state. Please wait.");
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;
            if ((nowUtc - roomVoiceLastToggleUtc).TotalMilliseconds < 500)
            {
                return;
            }

            // The timestamp is recorded before the room-readiness check, so even a refused attempt
            // starts the 500 ms window.
            roomVoiceLastToggleUtc = nowUtc;
            roomVoiceToggleInProgress = true;

            if (VoiceToggleButton != null)
            {
                VoiceToggleButton.IsEnabled = false;
            }

            try
            {
                // The finally block below clears the in-progress flag and calls UpdateVoiceButtons
                // on every path, including this early return.
                if (!IsRoomSessionReadyForFeatures())
                {
                    PlayErrorSound();
                    AddSystemMessage("Wait for the room to be accepted before enabling voice.");
                    return;
                }

                if (!voiceEnabled)
                {
                    StartVoice();
                }
                else
                {
                    StopVoice();
                    PlayVoiceOffSound();
                    AddClientStatusMessage("Live voice disabled.");
                }
            }
            finally
            {
                roomVoiceToggleInProgress = false;
                UpdateVoiceButtons();
            }
        }

        private void MuteVoiceButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            // muteVoice is read again after this call, so the message that follows reflects the
            // state the call left.
            SetIncomingVoiceMuted(!muteVoice, "user toggled room playback");

            if (muteVoice)
            {
                AddSystemMessage("Incoming voice muted for whole room.");
            }
            else
            {
                AddSystemMessage("Incoming voice unmuted for whole room.");
            }

            UpdateVoiceButtons();
        }

        private void SpeakerVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The slider value is divided by 100 to get the multiplier; example: 75 gives
                // 0.75. The label casts to int, so 75.9 shows "75%".
                speakerVolumeMultiplier = e.NewValue / 100.0;

                if (SpeakerVolumeText != null)
                {
                    SpeakerVolumeText.Text = ((int)e.NewValue) + "%";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SpeakerVolumeSlider_ValueChanged failed.", ex);
            }
        }

        private void AudioSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();

            ShowAudioSettingsWindow();
        }
    }
}
