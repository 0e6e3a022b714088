/*
 * Saves user preferences and drives the camera conference from the main window. SaveSettings reads
 * the UI into fields, forces or derives some effect flags, and writes every value as one key=value
 * line to settings.json in a per-user data folder. The conference methods are the window's entry
 * points into the shared cameraConferenceController. Toggles for microphone, camera and screen
 * share each update the controller flag, call the device or share controller, and, once joined,
 * re-publish the local participant record and send a state signal. Each path ends with
 * ConferenceRefreshWindow so the conference window redraws from the updated controller state.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Emoji.Wpf;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using udp = System.Net.Sockets.UdpClient;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;
using SIPSorcery.Net;
using ObneBex.Services;
using ObneBex.Services.Camera;
using dg = System.Drawing;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        #region Settings
        /// <summary>
        /// Gathers the current UI and field values into text and hands it to settingsStore. Any
        /// exception, including one from reading the UI, is logged and reported through
        /// NotifySettingsSaveFailure instead of reaching the caller.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // When skipSettingsSave is set, the method returns before reading the UI, so no
                // field is changed and nothing is written.
                if (skipSettingsSave)
                    return;

                // The UI has to be read first, because every value below comes from fields that
                // ReadSettingsFromUi fills.
                ReadSettingsFromUi();
                // The preset is normalized before it is written, so the saved FxPreset matches
                // what FxManager expects when it is read back.
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);
                // The low-effects flag is always the inverse of the master switch, so only
                // fxMasterEnabled decides it.
                lowFxMode = !fxMasterEnabled;
                // These eight flags are cleared here, so each save stores them as false whatever
                // the UI showed.
                fxSettingsWindowFxEnabled = false;
                fxButtonGlowEnabled = false;
                fxButtonSweepEnabled = false;
                fxPanelIdleGlowEnabled = false;
                fxAnimateHeadersEnabled = false;
                fxAnimateButtonsEnabled = false;
                fxAnimateStatusEnabled = false;
                fxAnimateNotificationsEnabled = false;
                // Mouse magic is derived rather than read: it is true when any of the trail,
                // click-burst or cursor-glow effects is on, and false only when all three are off.
                fxMouseMagicEnabled = fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled;
                // Runs after the flag changes above, so the shared settings receive the forced and
                // derived values.
                SyncSharedFxSettings();

                // Each setting goes on its own line as Key=value. Free-text values pass through
                // CleanSettingsValue first.
                StringBuilder builder =
                    new StringBuilder();

                // Do not save username or selected room when login memory is off.
                // Voice/audio preferences and minimize-to-tray still save so they
                // keep working on the next launch.

                builder.AppendLine(
                    "SaveUserRoom=" + saveUserRoomEnabled.ToString().ToLowerInvariant()
                );

                // Private-room preference is intentionally fixed off.
                builder.AppendLine("PrivateRoom=false");

                // With login memory on, the username and room are stored. A personal home room is
                // written as an empty room name rather than its real name.
                if (saveUserRoomEnabled)
                {
                    builder.AppendLine("Username=" + CleanSettingsValue(username));
                    builder.AppendLine("RoomName=" + CleanSettingsValue(IsPersonalHomeRoom(roomName) ? string.Empty : roomName));
                }
                else
                {
                    // With login memory off, an empty username and a fixed default room name are
                    // written, so nothing from this session is remembered.
                    builder.AppendLine("Username=");
                    builder.AppendLine("RoomName=Reapers Chat Zone");
                }

                // Device numbers are stored as plain integers. They identify audio devices by
                // position, not by a stable id.
                builder.AppendLine("InputDeviceNumber=" + selectedInputDeviceNumber.ToString());
                builder.AppendLine("OutputDeviceNumber=" + selectedOutputDeviceNumber.ToString());
                // Volumes are stored as whole percentages, and the cast truncates rather than
                // rounds. For example, a multiplier of 0.755 gives 75.5, which is saved as 75.
                builder.AppendLine("MicVolume=" + ((int)(micVolumeMultiplier * 100.0)).ToString());
                builder.AppendLine("SpeakerVolume=" + ((int)(speakerVolumeMultiplier * 100.0)).ToString());
                builder.AppendLine("ScreenSizeProfile=" + CleanSettingsValue(selectedScreenSizeProfile));
                builder.AppendLine("FxPreset=" + CleanSettingsValue(selectedFxPreset));
                builder.AppendLine("LowFxMode=" + lowFxMode.ToString().ToLowerInvariant());
                builder.AppendLine("AdvancedVoicePinned=" + advancedVoicePinned.ToString().ToLowerInvariant());
                builder.AppendLine("AdvancedVoiceExpanded=" + advancedVoiceExpandedPreference.ToString().ToLowerInvariant());
                builder.AppendLine("MinimizeToTray=" + minimizeToTrayEnabled.ToString().ToLowerInvariant());
                // The theme mode is written through its own ToString, which is not lowercased like
                // the booleans.
                builder.AppendLine("AccessibilityThemeMode=" + accessibilityThemeMode.ToString());
                // The per-room notification profiles become one string, so they must fit on a
                // single line once cleaned.
                builder.AppendLine("RoomNotificationProfiles=" + CleanSettingsValue(SerializeRoomNotificationProfiles()));
                builder.AppendLine("FxMasterEnabled=" + fxMasterEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxMouseMagicEnabled=" + fxMouseMagicEnabled.ToString().ToLowerInvariant());
                // Always written as false, matching the cleared field above.
                builder.AppendLine("FxSettingsWindowFxEnabled=false");

                builder.AppendLine("FxReaperPulseEnabled=" + fxReaperPulseEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxScanLineEnabled=" + fxScanLineEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxEnergySweepEnabled=" + fxEnergySweepEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxEmberWindEnabled=" + fxEmberWindEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxMainShineEnabled=" + fxMainShineEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxFrameGlowEnabled=" + fxFrameGlowEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxGhostParticlesEnabled=" + fxGhostParticlesEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxFloatingSparksEnabled=" + fxFloatingSparksEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxCursorTrailEnabled=" + fxCursorTrailEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxClickBurstEnabled=" + fxClickBurstEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxCursorGlowEnabled=" + fxCursorGlowEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxButtonGlowEnabled=" + fxButtonGlowEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxButtonSweepEnabled=" + fxButtonSweepEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxHeaderGlowEnabled=" + fxHeaderGlowEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxWindowBorderPulseEnabled=" + fxWindowBorderPulseEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxPanelIdleGlowEnabled=" + fxPanelIdleGlowEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxAnimateHeadersEnabled=" + fxAnimateHeadersEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxAnimateButtonsEnabled=" + fxAnimateButtonsEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxAnimateStatusEnabled=" + fxAnimateStatusEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxAnimateNotificationsEnabled=" + fxAnimateNotificationsEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxAdaptiveRendererEnabled=" + fxAdaptiveRendererEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxRendererQualityMode=" + CleanSettingsValue(fxRendererQualityMode));
                // Numbers use the invariant culture so the decimal separator is always a period,
                // whatever the system locale is.
                builder.AppendLine("FxTargetFrameRate=" + fxTargetFrameRate.ToString(CultureInfo.InvariantCulture));
                // The "0.###" format keeps at most three decimals and drops trailing zeros. For
                // example, 1.23456 is written as 1.235 and 2.0 as 2.
                builder.AppendLine("FxParticleSpeedMultiplier=" + particleControlSpeedMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("FxParticleAmountMultiplier=" + particleControlAmountMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("FxParticleWindDirection=" + particleControlWindDirection.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("FxParticleOpacityMultiplier=" + particleControlOpacityMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("FxParticleSizeMultiplier=" + particleControlSizeMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("FxParticleImageEnabled=" + fxParticleImageEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxParticleImagePath=" + CleanSettingsValue(fxParticleImagePath));
                builder.AppendLine("CustomParticleSystemEnabled=" + customParticleSystemEnabled.ToString().ToLowerInvariant());
                // The enum-like particle options are normalized before saving, so an unexpected
                // value in a field is not written as it stands.
                builder.AppendLine("CustomParticleFlowMode=" + CleanSettingsValue(NormalizeCustomParticleFlow(customParticleFlowMode)));
                builder.AppendLine("CustomParticleDriftMode=" + CleanSettingsValue(NormalizeCustomParticleDrift(customParticleDriftMode)));
                builder.AppendLine("CustomParticleSpawnPattern=" + CleanSettingsValue(NormalizeCustomParticleSpawnPattern(customParticleSpawnPattern)));
                builder.AppendLine("CustomParticleShape=" + CleanSettingsValue(NormalizeCustomParticleShape(customParticleShape)));
                builder.AppendLine("CustomParticleColorMode=" + CleanSettingsValue(NormalizeCustomParticleColorMode(customParticleColorMode)));
                builder.AppendLine("CustomParticleFadeMode=" + CleanSettingsValue(NormalizeCustomParticleFadeMode(customParticleFadeMode)));
                builder.AppendLine("CustomParticleWindStrength=" + customParticleWindStrength.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleGravityStrength=" + customParticleGravityStrength.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleTurbulenceStrength=" + customParticleTurbulenceStrength.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleSpinRate=" + customParticleSpinRate.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleSpeedVariation=" + customParticleSpeedVariation.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleSizeVariation=" + customParticleSizeVariation.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleLifetimeMultiplier=" + customParticleLifetimeMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleAmountLimit=" + customParticleAmountLimit.ToString(CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleDensityMultiplier=" + customParticleDensityMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleSpeedMultiplier=" + customParticleSpeedMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleOpacityMultiplier=" + customParticleOpacityMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine("CustomParticleSizeMultiplier=" + customParticleSizeMultiplier.ToString("0.###", CultureInfo.InvariantCulture));
                // Both tint colors go through the same hex normalizer before they are cleaned.
                builder.AppendLine("CustomParticleTintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(customParticleTintHex)));
                builder.AppendLine("CustomParticleSecondaryTintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(customParticleSecondaryTintHex)));
                builder.AppendLine("CustomParticleImageEnabled=" + customParticleImageEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("CustomParticleImagePath=" + CleanSettingsValue(customParticleImagePath));
                // The favorites and presets add their own lines to the same builder, so their keys
                // sit between the custom-particle keys and the background keys.
                AppendCustomParticleFavoriteSettings(builder);
                AppendCustomParticlePresetSettings(builder);
                builder.AppendLine("FxAnimatedBackgroundEnabled=" + fxAnimatedBackgroundEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("FxBackgroundScenePreset=" + CleanSettingsValue(fxBackgroundScenePreset));
                builder.AppendLine("FxBackgroundImagePath=" + CleanSettingsValue(fxBackgroundImagePath));
                builder.AppendLine("FriendActivityNotificationsEnabled=" + friendActivityNotificationsEnabled.ToString().ToLowerInvariant());
                builder.AppendLine("ShowProfileImagesInChat=" + showProfileImagesInChat.ToString().ToLowerInvariant());
                // The blocked-user list is serialized into one value on the same line format as
                // the rest.
                builder.AppendLine("BlockedUsers=" + CleanSettingsValue(SerializeBlockedUsers()));

                // The whole text is written in a single call only after every line has been built,
                // so an exception above prevents any write.
                settingsStore.SaveText(GetSettingsPath(), builder.ToString());
            }
            catch (Exception ex)
            {
                // Catching everything here keeps a failed save from interrupting whatever UI
                // action started it.
                AppLogger.Error("SaveSettings failed. Existing settings remain unchanged.", ex);
                NotifySettingsSaveFailure();
            }
        }

        /// <summary>
        /// The file lives in the per-user data folder. Calling this also creates that folder if it
        /// is missing.
        /// </summary>
        private string GetSettingsPath()
        {
            return Path.Combine(GetUserDataFolder(), "settings.json");
        }

        /// <summary>
        /// Points to SettingsFileName next to the executable, separate from the per-user settings
        /// path.
        /// </summary>
        private string GetLegacySettingsPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
        }

        /// <summary>
        /// Chooses the folder that holds user data and makes sure it exists before returning it.
        /// </summary>
        private string GetUserDataFolder()
        {
            // The override variable is trimmed, and a missing variable is treated the same as an
            // empty one.
            string customRoot = (Environment.GetEnvironmentVariable("RCZ_USER_DATA_ROOT_OVERRIDE") ?? string.Empty).Trim();
            string folder;

            if (!string.IsNullOrWhiteSpace(customRoot))
            {
                // Any %VAR% references inside the override are expanded. GetFullPath then turns a
                // relative value into an absolute path based on the current directory.
                folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(customRoot));
            }
            else
            {
                // Without an override, the folder is an application subfolder of the roaming
                // ApplicationData folder.
                folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Reapers Chat Zone");
            }

            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // on every path lookup.
            Directory.CreateDirectory(folder);

            return folder;
        }

        /// <summary>
        /// All saved string values pass through CleanDisplayText, so the settings text follows the
        /// same cleaning rules as displayed text.
        /// </summary>
        private string CleanSettingsValue(string value)
        {
            return CleanDisplayText(value);
        }
        #endregion

        #region Camera Conference
        /// <summary>
        /// Raised with conference audio-level data for listeners outside this class, such as the
        /// conference window.
        /// </summary>
        internal event EventHandler<CameraConferenceAudioLevelEventArgs> ConferenceAudioLevelChanged;

        /// <summary>
        /// Opens the conference window or focuses an existing one. As an async void handler, it
        /// catches its own failures so they become a chat message and a Failed state instead of an
        /// unhandled exception.
        /// </summary>
        private async void CameraConferenceButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            // Before the room session is ready, the click only posts a notice and refreshes the
            // main button's capability state.
            if (!IsRoomSessionReadyForFeatures())
            {
                AddSystemMessage("📹 Wait for the room to be accepted before opening Camera Conference.");
                ApplyConferenceCapabilityToMainButton(true);
                return;
            }

            try
            {
                // An open conference window is focused and reused, so a second click never creates
                // a second window.
                if (cameraConferenceController.WindowCoordinator.TryFocusExisting())
                {
                    AddSystemMessage("📹 Conference window focused.");
                    return;
                }

                // Media preparation has to succeed before any window is created. If it fails, only
                // an error sound is played here.
                bool mediaPrepared = await PrepareConferenceAsync();
                if (!mediaPrepared)
                {
                    PlayErrorSound();
                    return;
                }

                try
                {
                    // A failed friend-list refresh is logged and ignored, so the conference still
                    // opens with the list it already has.
                    await RequestFriendListRefresh();
                }
                catch (Exception friendRefreshException)
                {
                    AppLogger.Error("Conference friend refresh request failed; the conference will use the last authoritative list.", friendRefreshException);
                }

                // The new window is stored as the active window. The callback applies the current
                // capability gate to it, and the closed handler is attached at creation.
                cameraConferenceController.ActiveWindow = cameraConferenceController.WindowCoordinator.CreateAndShow(
                    this,
                    window => window.ApplyCapabilityGate(CurrentConferenceCapabilities),
                    ActiveVideoConferenceWindow_Closed);

                AddSystemMessage(ConferencePrivateSessionActive
                    ? "📹 Conference command center opened. Server-authorized paging is ready for up to " + ConferencePrivateCapacity + " users."
                    : "📹 Conference command center opened. Choose 25, 50, or 100 people, then press START CONFERENCE to enter alone.");
            }
            catch (Exception ex)
            {
                // Marks the conference as failed and then cleans up partial startup, so
                // half-prepared media is not left running after an error.
                SetConferenceState(ConferenceState.Failed, ex.GetBaseException().Message);
                await CleanupPartialConferenceStartupAsync();
                PlayErrorSound();
                AppLogger.Error("CameraConferenceButton_Click failed.", ex);
                AddSystemMessage("[CONFERENCE ERROR] " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Delegates the usability check to the window coordinator, so both use the same rule.
        /// </summary>
        private static bool IsVideoConferenceWindowUsable(VideoConferenceWindow window)
        {
            return CameraConferenceWindowCoordinator.IsUsable(window);
        }

        /// <summary>
        /// Queues an asynchronous refresh on the UI dispatcher. Failures go to the log through the
        /// callback, so callers never see them.
        /// </summary>
        internal void ConferenceRefreshWindow()
        {
            cameraConferenceController.WindowCoordinator.RefreshAsync(Dispatcher, ex => AppLogger.Error("ConferenceRefreshWindow failed.", ex));
        }

        /// <summary>
        /// Starts from the media path verifier's snapshot, then overwrites the call, signal-count
        /// and device fields with the controller's current values.
        /// </summary>
        internal CameraConferenceMediaPathSnapshot ConferenceGetMediaPathSnapshot()
        {
            CameraConferenceMediaPathSnapshot snapshot = cameraConferenceController.MediaPathVerifier.CreateSnapshot();

            snapshot.CallId = cameraConferenceController.CallId;
            snapshot.TargetUser = cameraConferenceController.CallTarget;
            snapshot.Room = cameraConferenceController.Room;
            snapshot.CallStatus = cameraConferenceController.LastCallStatus;
            snapshot.CallActive = cameraConferenceController.CallActive;
            snapshot.Joined = cameraConferenceController.Joined;
            snapshot.SignalsSent = cameraConferenceController.SignalsSent;
            snapshot.SignalsReceived = cameraConferenceController.SignalsReceived;
            snapshot.CameraEnabled = cameraConferenceController.CameraOn;
            snapshot.MicrophoneEnabled = cameraConferenceController.MicrophoneOn;
            snapshot.ScreenShareEnabled = cameraConferenceController.ScreenShareOn;
            snapshot.HasCameraDevice = cameraConferenceController.MediaService.HasCameraDevice;
            snapshot.EngineStatus = GetCameraConferenceCompactEngineStatus();

            return snapshot;
        }

        /// <summary>
        /// Validates and de-duplicates the selected users, checks them against the conference size
        /// limit, and then invites them one at a time.
        /// </summary>
        internal async Task ConferenceStartUsersAsync(IList<string> selectedUsers)
        {
            // The Joining state and host name are set before any validation, so they stay set even
            // when the method throws below.
            SetConferenceState(ConferenceState.Joining, "Starting conference invitation flow.");
            cameraConferenceController.HostUser = CleanUserDisplayName(username ?? "");

            // An empty or null selection sends no invites and only refreshes the window.
            if (selectedUsers == null || selectedUsers.Count == 0)
            {
                ConferenceRefreshWindow();
                return;
            }

            if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
            {
                throw new InvalidOperationException("Join a room before starting a conference.");
            }

            List<string> cleanUsers = new List<string>();
            for (int i = 0; i < selectedUsers.Count; i++)
            {
                // Names are cleaned, then blanks, the local user and repeats are skipped. The
                // repeat check uses List.Contains, which compares names exactly, including case.
                string name = CleanUserDisplayName(selectedUsers[i]);
                if (!string.IsNullOrWhiteSpace(name) &&
                    !CameraConferenceIsMe(name) &&
                    !cleanUsers.Contains(name))
                {
                    cleanUsers.Add(name);
                }
            }

            if (cleanUsers.Count == 0)
            {
                throw new InvalidOperationException("No valid participants were selected.");
            }

            // A conference counts as private when a private session is active or when the open
            // window is in private-call mode.
            bool privateConference = ConferencePrivateSessionActive || cameraConferenceController.ActiveWindow?.IsPrivateCallMode == true;
            // The cap is ConferencePrivateCapacity for an active private session, 10 for a
            // private-call window, and 25 otherwise.
            int maxTotalParticipants = ConferencePrivateSessionActive
                ? ConferencePrivateCapacity
                : privateConference
                    ? 10
                    : 25;
            // The projected set merges current participants and new invitees while ignoring case,
            // so someone already present is not counted twice. For example, with 20 present and 8
            // new names, the projection is 28, which is over 25, so the method throws and reports
            // 5 remaining slots.
            HashSet<string> projectedParticipants = new HashSet<string>(ConferenceParticipantNames, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cleanUsers.Count; i++) projectedParticipants.Add(cleanUsers[i]);
            if (projectedParticipants.Count > maxTotalParticipants)
            {
                // The current count is treated as at least 1, so the remaining-slot figure always
                // counts the local user.
                int currentParticipants = Math.Max(1, ConferenceParticipantCount);
                int remainingInviteSlots = Math.Max(0, maxTotalParticipants - currentParticipants);
                throw new InvalidOperationException((privateConference ? "Private" : "Public") + " camera conferences support up to " +
                    maxTotalParticipants + " people total. Current participants: " + currentParticipants +
                    ". Remaining invite slots: " + remainingInviteSlots + ".");
            }

            // Invites are awaited one after another. If one throws, the users after it are not
            // invited.
            for (int i = 0; i < cleanUsers.Count; i++)
            {
                await InviteSelectedUserToCameraConferenceAsync(cleanUsers[i]);
            }

            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Sends a single invite after rejecting a blank name or the local user, and records the
        /// local user as host first.
        /// </summary>
        internal async Task ConferenceInviteUserAsync(string selectedUser)
        {
            selectedUser = CleanUserDisplayName(selectedUser);
            if (string.IsNullOrWhiteSpace(selectedUser) || CameraConferenceIsMe(selectedUser))
            {
                throw new InvalidOperationException("Choose another friend before sending a camera conference invite.");
            }
            cameraConferenceController.HostUser = CleanUserDisplayName(username ?? string.Empty);
            await InviteSelectedUserToCameraConferenceAsync(selectedUser);
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// The Connected state is set only if accepting completes without throwing. Otherwise the
        /// state stays Joining.
        /// </summary>
        internal async Task ConferenceAcceptAsync()
        {
            SetConferenceState(ConferenceState.Joining, "Accepting incoming invitation.");
            await AcceptCameraConferenceIncomingAsync();
            SetConferenceState(ConferenceState.Connected, "Incoming invitation accepted.");
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Declining does not change the conference state here. It only refreshes the window
        /// afterwards.
        /// </summary>
        internal async Task ConferenceDeclineAsync()
        {
            await DeclineCameraConferenceIncomingAsync();
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// The host is cleared before the hang-up, and the Idle state is set only after the hang-up
        /// completes.
        /// </summary>
        internal async Task ConferenceLeaveAsync()
        {
            SetConferenceState(ConferenceState.Leaving, "Leaving active conference.");
            cameraConferenceController.HostUser = "";
            await HangUpCameraConferenceCallAsync();
            SetConferenceState(ConferenceState.Idle, "Conference ended.");
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Switches the conference microphone on or off. When joined, the new state is published to
        /// the other participants.
        /// </summary>
        internal async Task ConferenceSetMicrophoneAsync(bool enabled)
        {
            EnsureCameraMediaEngineReady();

            // When turning the microphone on, room voice and private voice are stopped first, so
            // the conference is the only user of the microphone.
            if (enabled)
            {
                if (privateVoiceEnabled)
                {
                    StopPrivateVoice();
                    AddSystemMessage("[CONFERENCE] Private voice was turned off so Conference can use the microphone.");
                }

                if (voiceEnabled)
                {
                    StopVoice();
                    AddSystemMessage("[CONFERENCE] Room voice was turned off so Conference can use the microphone.");
                }
            }

            // The controller flag is set before the device call, so it reflects the request even
            // if the device call then throws.
            cameraConferenceController.MicrophoneOn = enabled;
            await cameraConferenceController.DeviceController.SetMicrophoneEnabledAsync(enabled);

            // Once joined, the local participant record is updated with all three media flags and
            // a state signal is sent, so other participants see the change.
            if (cameraConferenceController.Joined)
            {
                cameraConferenceController.MediaService.UpsertParticipant(
                    username,
                    GetCameraConferenceSignalScope(),
                    cameraConferenceController.CameraOn,
                    cameraConferenceController.MicrophoneOn,
                    cameraConferenceController.ScreenShareOn);

                await SendCameraConferenceStateSignalAsync();
            }

            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Turns the camera on or off and returns whether the device controller reported success.
        /// The controller's state comes from the result, not from the requested value.
        /// </summary>
        internal async Task<bool> ConferenceSetCameraAsync(bool enabled)
        {
            EnsureCameraMediaEngineReady();

            CameraConferenceCameraResult result =
                await cameraConferenceController.DeviceController.SetCameraEnabledAsync(enabled, username);

            // CameraOn and PreviewOn copy what the device actually did. A failed start therefore
            // leaves them reflecting the real state rather than the request.
            cameraConferenceController.CameraOn = result.CameraEnabled;
            cameraConferenceController.PreviewOn = result.PreviewRunning;
            cameraConferenceController.LastCameraStatus = result.UserMessage;

            // After a successful start, device recovery is marked complete and the recovery
            // monitor is kept running. After a failure, the monitor is asked to stop once it is
            // idle.
            if (result.Succeeded)
            {
                CompleteCameraDeviceRecoveryAfterSuccessfulStart();
                EnsureCameraDeviceRecoveryMonitorRunning();
            }
            else
            {
                StopCameraDeviceRecoveryMonitorWhenIdle();
            }

            try
            {
                CameraConferenceVideoTile localTile = cameraConferenceController.LocalTile;
                // When the camera ends up off, the local tile's last frame is cleared and the tile
                // shows the result message, or "Camera off" when there is none.
                if (!result.CameraEnabled && localTile != null)
                {
                    localTile.ClearVideoFrame();
                    localTile.SetStatus(string.IsNullOrWhiteSpace(result.UserMessage) ? "Camera off" : result.UserMessage);
                }

                // The frame presenter is updated on the UI thread, either directly or by
                // marshalling through the dispatcher when called from another thread.
                if (Dispatcher.CheckAccess())
                {
                    EnsureCameraConferenceFramePresenter().UpdateLocalTile();
                }
                else
                {
                    await Dispatcher.InvokeAsync(() => EnsureCameraConferenceFramePresenter().UpdateLocalTile());
                }
            }
            catch (Exception tileEx)
            {
                // A tile refresh failure is reported but not rethrown, so the participant update
                // and messages below still run.
                ReportRuntimeFailure("conference camera local-tile refresh", "The local camera tile could not be refreshed.", tileEx, false);
            }

            if (cameraConferenceController.Joined)
            {
                cameraConferenceController.MediaService.UpsertParticipant(
                    username,
                    GetCameraConferenceSignalScope(),
                    cameraConferenceController.CameraOn,
                    cameraConferenceController.MicrophoneOn,
                    cameraConferenceController.ScreenShareOn);

                await SendCameraConferenceStateSignalAsync();
            }

            // Only a failed attempt to turn the camera on is logged as an error. The exception is
            // included when there is one, and the failure kind and message are logged otherwise.
            if (enabled && !result.Succeeded)
            {
                string safeFailureMessage = string.IsNullOrWhiteSpace(result.UserMessage)
                    ? "The camera could not be started."
                    : result.UserMessage;

                if (result.Error != null)
                {
                    AppLogger.Error("Conference camera start failed closed. kind=" + result.FailureKind, result.Error);
                }
                else
                {
                    AppLogger.Error("Conference camera start failed closed. kind=" + result.FailureKind + ", message=" + safeFailureMessage);
                }

                AddSystemMessage("[CONFERENCE] " + safeFailureMessage);
            }
            else
            {
                // In every other case, the message follows the camera state that resulted, not the
                // state that was requested.
                AddSystemMessage(result.CameraEnabled
                    ? "[CONFERENCE] Camera enabled."
                    : "[CONFERENCE] Camera disabled.");
            }

            ConferenceRefreshWindow();
            return result.Succeeded;
        }

        /// <summary>
        /// Stores the tile as the local preview target and, when it is not null, makes sure the
        /// media engine is ready and pushes the current local frame to it. Errors are logged only.
        /// </summary>
        internal void ConferenceAttachLocalPreviewTile(CameraConferenceVideoTile tile)
        {
            try
            {
                cameraConferenceController.LocalTile = tile;

                if (tile != null)
                {
                    EnsureCameraMediaEngineReady();
                    EnsureCameraConferenceFramePresenter().UpdateLocalTile();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConferenceAttachLocalPreviewTile failed.", ex);
            }
        }

        internal void ConferenceDetachLocalPreviewTile(CameraConferenceVideoTile tile)
        {
            try
            {
                // The stored tile is cleared only when it is the tile being detached, or when null
                // is passed. A late detach from an older tile therefore cannot remove a newer one.
                if (tile == null || cameraConferenceController.LocalTile == tile)
                {
                    cameraConferenceController.LocalTile = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConferenceDetachLocalPreviewTile failed.", ex);
            }
        }

        /// <summary>
        /// Hands a captured screen frame to the screen-share controller under the local username,
        /// after making sure the media engine is ready.
        /// </summary>
        internal void ConferencePublishScreenShareFrame(CameraConferenceVideoFrame frame)
        {
            EnsureCameraMediaEngineReady();
            cameraConferenceController.ScreenShareController.PublishFrame(frame, username);
        }

        /// <summary>
        /// Sets the screen-share flag before the share controller call. When joined, the new flags
        /// are published the same way as for the camera and microphone.
        /// </summary>
        internal async Task ConferenceSetScreenShareAsync(bool enabled)
        {
            EnsureCameraMediaEngineReady();
            cameraConferenceController.ScreenShareOn = enabled;
            await cameraConferenceController.ScreenShareController.SetEnabledAsync(enabled);

            if (cameraConferenceController.Joined)
            {
                cameraConferenceController.MediaService.UpsertParticipant(
                    username,
                    GetCameraConferenceSignalScope(),
                    cameraConferenceController.CameraOn,
                    cameraConferenceController.MicrophoneOn,
                    cameraConferenceController.ScreenShareOn);

                await SendCameraConferenceStateSignalAsync();
            }

            AddSystemMessage(enabled
                ? "[CONFERENCE] Screen sharing started. Webcam is not required."
                : "[CONFERENCE] Screen sharing stopped.");

            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task, so awaiting it adds no delay.
        /// </summary>
        internal Task ConferenceRefreshDevicesAsync()
        {
            EnsureCameraMediaEngineReady();
            cameraConferenceController.DeviceController.RefreshDevices();
            ConferenceRefreshWindow();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends a REQUEST friend command for the cleaned name. A blank name is rejected before
        /// anything is sent.
        /// </summary>
        internal async Task ConferenceAddFriendAsync(string targetUser)
        {
            targetUser = CleanUserDisplayName(targetUser);
            if (string.IsNullOrWhiteSpace(targetUser))
            {
                throw new InvalidOperationException("Enter a username first.");
            }
            await SendFriendCommand("REQUEST", targetUser);
            ConferenceRefreshWindow();
        }

        internal async Task ConferenceRefreshFriendsAsync()
        {
            await RequestFriendListRefresh();
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Cleans the message, requires an active room connection, and sends it either as
        /// conference-only chat or as a normal room message.
        /// </summary>
        internal async Task ConferenceSendRoomChatAsync(string message)
        {
            message = CleanPrivateMessageText(message);
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidOperationException("Enter a message first.");
            }
            if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
            {
                throw new InvalidOperationException("Join a room before sending chat.");
            }

            // An active private session routes the text as a CONFCHAT packet. Otherwise it goes
            // out as an ordinary MSG packet to the room.
            bool privateConference = ConferencePrivateSessionActive;
            // The log records only the mode and the message length, not the message text.
            AppLogger.Info("Conference chat TX begin. Mode=" + (privateConference ? "CONFCHAT" : "ROOM-MSG") + ", Length=" + message.Length + ".");
            if (privateConference)
            {
                await SendCurrentServerPacketAsync("CONFCHAT|" + message);
            }
            else
            {
                await SendCurrentServerPacketAsync("MSG|" + message);
            }
            AppLogger.Info("Conference chat TX completed. Mode=" + (privateConference ? "CONFCHAT" : "ROOM-MSG") + ".");
        }

        /// <summary>
        /// Lets the user pick one file, checks it, uploads it, and posts the result to conference
        /// chat. Cancelling the dialog returns without doing anything.
        /// </summary>
        internal async Task ConferenceShareFileOrImageAsync(bool imageOnly)
        {
            if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
            {
                throw new InvalidOperationException("Join a room before conference sharing.");
            }

            // The dialog accepts a single existing file and resolves shortcuts to their targets,
            // so the checks below see the real file.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            dialog.ValidateNames = true;
            dialog.DereferenceLinks = true;
            dialog.Title = imageOnly ? "Share Image In Conference" : "Share File In Conference";
            dialog.Filter = imageOnly
                ? "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.webp"
                : "Allowed Files|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.txt;*.zip;*.rar;*.7z;*.docx;*.xlsx";

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string selectedPath = dialog.FileName;
            // The file is checked again after the dialog, so a file removed or emptied in the
            // meantime is rejected.
            FileInfo localInfo = new FileInfo(selectedPath);
            string extension = Path.GetExtension(localInfo.Name).ToLowerInvariant();
            if (!localInfo.Exists || localInfo.Length <= 0)
            {
                throw new InvalidOperationException("The selected file is missing or empty.");
            }
            // The filter list only guides the user. These allowlist checks are what actually
            // accept or reject the extension.
            if (imageOnly && !IsAllowedImageExtension(extension))
            {
                throw new InvalidOperationException("Image type blocked. Allowed: PNG, JPG, JPEG, GIF, WEBP.");
            }
            if (!imageOnly && !IsAllowedFileExtension(extension))
            {
                throw new InvalidOperationException("File type blocked for safety.");
            }

            // The size cap is 209715200 bytes, which is 200 × 1024 × 1024, for both images and
            // other files.
            long maxBytes = imageOnly ? 209715200L : 209715200L;
            if (localInfo.Length > maxBytes)
            {
                throw new InvalidOperationException("File is too large. Max allowed: " + FormatFileSize(maxBytes));
            }

            // The upload kind is "image" or "file" depending on the mode. A null result or a
            // result with Success false becomes an exception carrying the server's message when it
            // has one.
            FileUploadResult uploadResult = await UploadFileToServer(selectedPath, imageOnly ? "image" : "file");
            if (uploadResult == null || !uploadResult.Success)
            {
                throw new InvalidOperationException(uploadResult == null || string.IsNullOrWhiteSpace(uploadResult.ErrorMessage)
                    ? "Conference upload failed."
                    : uploadResult.ErrorMessage);
            }

            if (imageOnly)
            {
                // For images, the uploaded URL and the local path are given to AsyncImageLoader,
                // tying the shared image to the file already on disk.
                AsyncImageLoader.RegisterLocalUploadedImage(uploadResult.Url, selectedPath);
            }

            // The share message goes through the same chat path as typed text, so it is routed as
            // CONFCHAT or MSG by the same rule.
            await ConferenceSendRoomChatAsync(BuildSharedFileChatMessage(uploadResult));
        }
        #endregion
    }
}
