/*
 * Runs room push-to-talk, shares files and images with the room or a private chat, and tracks
 * which TCP connection is current. A mouse press or Space press opens a push-to-talk session and
 * starts two watchdog timers; every release trigger (button up, global up, focus loss,
 * deactivation, lost capture, either timer, switching open mic) goes through
 * ForceReleaseRoomPushToTalk. The share methods validate the picked file, upload it, confirm the
 * connection session and room did not change during the await, then send a pipe-delimited packet.
 * Connection code uses an incremented generation number and reference checks so stale readers
 * close only their own objects.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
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
using ObneBex.Services;
using ObneBex.Services.Rooms;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMessageBox = System.Windows.MessageBox;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single release path for room push-to-talk, reached from every release trigger in this
        /// file. It snapshots whether anything looked active before releasing. It then hands the
        /// release coordinator five delegates: an "anything still active" test, the core release
        /// steps, a "fully released" invariant check, a recovery action that clears leftover state,
        /// and a diagnostic state string. A null result from the coordinator is only logged as
        /// deferred. A true or false result is reported for certification when transmission had
        /// been active or the release was not applied.
        /// </summary>
        private void ForceReleaseRoomPushToTalk(string reason)
        {
            // Taken before the release runs, so the later report decision reflects the state as it
            // was when the trigger fired, not after cleanup.
            bool transmitWasActive = RoomPushToTalkTransmitGateOpen ||
                                     pushToTalkHeld ||
                                     roomPushToTalkState.IsMouseSessionActive ||
                                     roomPushToTalkState.IsKeyboardSessionActive ||
                                     CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting ||
                                     (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured);

            // During a mouse certification run, a release with the pointer outside the button's
            // bounds counts as a drag-off. Example: a button 120 wide and a pointer at X = 135
            // give physicallyOutside = true.
            if (pttCertificationActive && pttCertificationInputPath == PttCertificationInputPath.Mouse && PushToTalkButton != null)
            {
                // Pointer-position failures are swallowed so the actual release below still runs.
                try
                {
                    Point pointerPosition = Mouse.GetPosition(PushToTalkButton);
                    bool physicallyOutside =
                        pointerPosition.X < 0 ||
                        pointerPosition.Y < 0 ||
                        pointerPosition.X > PushToTalkButton.ActualWidth ||
                        pointerPosition.Y > PushToTalkButton.ActualHeight;

                    if (physicallyOutside)
                    {
                        MarkPttCertificationDragObserved();
                    }
                }
                catch
                {
                }
            }

            // Same conditions as transmitWasActive, but evaluated whenever the coordinator calls
            // it, so it sees the live state rather than the snapshot.
            bool? releaseApplied = roomPushToTalkReleaseCoordinator.Release(
                reason,
                () => RoomPushToTalkTransmitGateOpen ||
                      pushToTalkHeld ||
                      roomPushToTalkState.IsMouseSessionActive ||
                      roomPushToTalkState.IsKeyboardSessionActive ||
                      CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting ||
                      (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured),
                () =>
                {
                    // Space and mouse-drag release must use the same core release path.
                    SetRoomPushToTalk(false, reason);
                    // Zeroing the meter and refreshing the buttons right after the gate closes
                    // keeps the UI from showing a transmitting level once release has run.
                    SetVoiceMeter(0);
                    UpdateVoiceButtons();
                },
                () =>
                {
                    // Exact negation of the activity test above: released means every flag is
                    // clear, the button holds no mouse capture, and the transmit state has left
                    // RoomPushToTalkTransmitting.
                    return !RoomPushToTalkTransmitGateOpen &&
                           !pushToTalkHeld &&
                           !roomPushToTalkState.IsMouseSessionActive &&
                           !roomPushToTalkState.IsKeyboardSessionActive &&
                           (PushToTalkButton == null || !PushToTalkButton.IsMouseCaptured) &&
                           CurrentVoiceTransmitState != VoiceTransmitState.RoomPushToTalkTransmitting;
                },
                () =>
                {
                    // Recovery for a release that left flags behind. It clears both input
                    // sessions, stops both watchdog timers and drops any mouse capture still held.
                    roomPushToTalkState.ClearAll();
                    StopRoomPushToTalkSafetyWatchdog();

                    if (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured)
                    {
                        PushToTalkButton.ReleaseMouseCapture();
                    }

                    // With voice running and open mic not preferred, recovery returns to
                    // RoomPushToTalkReady. With voice off it goes to Off. With open mic preferred,
                    // the transmit state is left unchanged.
                    if (voiceEnabled && !RoomOpenMicPreference)
                    {
                        TransitionVoiceTransmitState(VoiceTransmitState.RoomPushToTalkReady,
                            reason + " - invariant recovery");
                    }
                    else if (!voiceEnabled)
                    {
                        TransitionVoiceTransmitState(VoiceTransmitState.Off,
                            reason + " - invariant recovery");
                    }
                },
                () =>
                {
                    // Diagnostic snapshot of every flag the checks above read, for example
                    // "gate=True pressed=False mouse=True key=False captured=True
                    // state=RoomPushToTalkTransmitting".
                    return "gate=" + RoomPushToTalkTransmitGateOpen +
                           " pressed=" + pushToTalkHeld +
                           " mouse=" + roomPushToTalkState.IsMouseSessionActive +
                           " key=" + roomPushToTalkState.IsKeyboardSessionActive +
                           " captured=" + (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured) +
                           " state=" + CurrentVoiceTransmitState;
                });

            // A null result means no release was applied here; only the false result (release
            // attempted but not applied) or a previously active transmit is reported.
            if (releaseApplied.HasValue)
            {
                // Space and mouse-drag release share this same core path.
                if (transmitWasActive || !releaseApplied.Value)
                {
                    ReportPttCertificationRelease(reason, releaseApplied.Value);
                }
            }
            else
            {
                AppLogger.Info("PTT certification release deferred because cleanup is already owned by another release. path=" + (reason == null ? "unspecified" : reason));
            }
        }

        /// <summary>
        /// Window-wide preview handler, so a mouse button released anywhere in the window still
        /// ends a mouse push-to-talk session or an open gate.
        /// </summary>
        private void MainWindow_GlobalPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (roomPushToTalkState.IsMouseSessionActive ||
                RoomPushToTalkTransmitGateOpen ||
                CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting)
            {
                ForceReleaseRoomPushToTalk("global mouse up");
            }
        }

        /// <summary>
        /// Only Space ends a push-to-talk session here, matching the Space-only press handler on
        /// the button.
        /// </summary>
        private void MainWindow_GlobalPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (e.Key == Key.Space)
            {
                if (roomPushToTalkState.IsKeyboardSessionActive ||
                    RoomPushToTalkTransmitGateOpen ||
                    CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting)
                {
                    ForceReleaseRoomPushToTalk("global key up");
                }
            }
        }

        /// <summary>
        /// Moving keyboard focus anywhere in the window ends a keyboard session, so Space cannot be
        /// left logically held with no further key-up delivered.
        /// </summary>
        private void MainWindow_GlobalPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (roomPushToTalkState.IsKeyboardSessionActive ||
                RoomPushToTalkTransmitGateOpen ||
                CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting)
            {
                ForceReleaseRoomPushToTalk("window keyboard focus changed");
            }
        }

        /// <summary>
        /// Deactivation releases unconditionally, because once the window is inactive it may not
        /// receive the key-up or mouse-up that would end the session.
        /// </summary>
        private void MainWindow_PushToTalkSafetyDeactivated(object sender, EventArgs e)
        {
            ForceReleaseRoomPushToTalk("window deactivated");
        }

        /// <summary>
        /// Arms both watchdogs when a session starts. The safety timer is started only if it exists
        /// and is not already running. The thread-pool hard timer is created once and re-armed
        /// afterwards, firing every 15 ms starting 15 ms from now.
        /// </summary>
        private void StartRoomPushToTalkSafetyWatchdog()
        {
            if (roomPushToTalkSafetyTimer != null && !roomPushToTalkSafetyTimer.IsEnabled)
            {
                roomPushToTalkSafetyTimer.Start();
            }

            if (roomPushToTalkHardReleaseTimer == null)
            {
                // Due time and period are milliseconds, so the physical input is polled about 66
                // times a second while a session is open.
                roomPushToTalkHardReleaseTimer = new System.Threading.Timer(
                    RoomPushToTalkHardReleaseTimerCallback,
                    null,
                    15,
                    15);
            }
            else
            {
                roomPushToTalkHardReleaseTimer.Change(15, 15);
            }
        }

        /// <summary>
        /// Pauses both timers without disposing them; Timeout.Infinite for due time and period
        /// disables the hard timer until the next Change call re-arms it.
        /// </summary>
        private void StopRoomPushToTalkSafetyWatchdog()
        {
            if (roomPushToTalkSafetyTimer != null)
            {
                roomPushToTalkSafetyTimer.Stop();
            }

            if (roomPushToTalkHardReleaseTimer != null)
            {
                roomPushToTalkHardReleaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. While the gate is open and the physical input is no longer
        /// down, it queues a release on the UI thread. Shutdown is checked first because a
        /// dispatcher that is shutting down cannot run the queued release.
        /// </summary>
        private void RoomPushToTalkHardReleaseTimerCallback(object state)
        {
            if (!RoomPushToTalkTransmitGateOpen)
            {
                return;
            }

            if (IsRoomPushToTalkPhysicalInputDown())
            {
                return;
            }

            if (this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Send priority puts the release ahead of other queued dispatcher work. Because ticks
            // arrive every 15 ms, several releases can be queued before the first runs; later ones
            // go through the same coordinator path.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                new Action(delegate
                {
                    ForceReleaseRoomPushToTalk("hard watchdog - physical input released");
                }));
        }

        /// <summary>
        /// Second, UI-thread safety check: with the gate open and no physical input down, it
        /// releases directly without marshalling.
        /// </summary>
        private void RoomPushToTalkSafetyTimer_Tick(object sender, EventArgs e)
        {
            if (!RoomPushToTalkTransmitGateOpen)
            {
                return;
            }

            if (!IsRoomPushToTalkPhysicalInputDown())
            {
                ForceReleaseRoomPushToTalk("safety timer - physical input released");
            }
        }

        /// <summary>
        /// The push-to-talk release runs before open mic is set, so the transmit gate is closed and
        /// the watchdogs stopped before the mode switch.
        /// </summary>
        private void OpenMicCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();

            ForceReleaseRoomPushToTalk("switching to open mic");

            SetRoomOpenMic(true, "open mic checked");

            SetVoiceMeter(0);

            // Announces voice participation again after the mode change; the false argument is
            // passed the same way as on the push-to-talk press paths.
            SendVoiceJoin(false);
            AddClientStatusMessage("Open mic enabled.");
            UpdateVoiceButtons();
        }

        private void OpenMicCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();

            // Any push-to-talk session still held is released before switching modes, so
            // push-to-talk starts from a clean released state.
            ForceReleaseRoomPushToTalk("open mic disabled");

            SetRoomOpenMic(false, "open mic unchecked");

            SetVoiceMeter(0);

            AddClientStatusMessage("Open mic disabled. Push-to-talk mode active.");
            UpdateVoiceButtons();
        }

        /// <summary>
        /// Starts a mouse push-to-talk session on left press. It does nothing when the room
        /// connection is inactive, private voice is on, or open mic is preferred. It starts the
        /// voice engine on demand. It rechecks the physical button because starting the engine can
        /// outlast a short click. Otherwise it captures the mouse, then begins the session and
        /// watchdog before opening the gate.
        /// </summary>
        private void PushToTalkButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e == null ||
                e.ChangedButton != MouseButton.Left ||
                !IsConnectionActive(CurrentConnectionRoomState) ||
                privateVoiceEnabled ||
                RoomOpenMicPreference)
            {
                return;
            }

            if (!voiceEnabled)
            {
                StartVoice();
            }

            // StartVoice may fail to enable voice or create the UDP client; the press is refused
            // with an error sound rather than opening a gate with no transport.
            if (!voiceEnabled || voiceUdpClient == null)
            {
                PlayErrorSound();
                return;
            }

            // Win32 GetAsyncKeyState with virtual key 1 (left mouse button). A clear high bit
            // (0x8000) means the button is already up, so the session is released immediately
            // instead of opened.
            if ((GetAsyncKeyState(1) & 0x8000) == 0)
            {
                ForceReleaseRoomPushToTalk("mouse released while voice engine was starting");
                e.Handled = true;
                return;
            }

            // Capturing the mouse keeps mouse-up events going to the button even after the pointer
            // leaves it, so a drag-off still ends the hold here.
            if (PushToTalkButton != null && !PushToTalkButton.IsMouseCaptured)
            {
                PushToTalkButton.CaptureMouse();
            }

            BeginPttCertificationInput(PttCertificationInputPath.Mouse, "button mouse down");
            roomPushToTalkState.BeginMouseSession();
            // The watchdog starts before the gate opens, so a gate that is open always has the
            // timers running to catch a missed release.
            StartRoomPushToTalkSafetyWatchdog();

            SetRoomPushToTalk(true, "ptt mouse down");
            SendVoiceJoin(false);
            UpdateVoiceButtons();

            e.Handled = true;
        }

        /// <summary>
        /// The drag-off flag is read and cleared before releasing, so it affects only the reason
        /// text of this release and never carries over to the next hold.
        /// </summary>
        private void PushToTalkButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bool draggedOffDuringHold = pttCertificationPointerLeftWhileHeld;
            pttCertificationPointerLeftWhileHeld = false;

            ForceReleaseRoomPushToTalk(draggedOffDuringHold ? "button mouse up after drag off" : "button mouse up");

            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keyboard counterpart of the mouse press, limited to a first Space press. Auto-repeat
        /// key-downs are ignored so a held key does not restart the session. Unlike the mouse path,
        /// a failed voice start returns without an error sound or without marking the event
        /// handled.
        /// </summary>
        private void PushToTalkButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e == null || e.Key != Key.Space || e.IsRepeat ||
                !IsConnectionActive(CurrentConnectionRoomState) ||
                privateVoiceEnabled ||
                RoomOpenMicPreference)
            {
                return;
            }

            if (!voiceEnabled)
            {
                StartVoice();
            }

            if (!voiceEnabled || voiceUdpClient == null)
            {
                return;
            }

            // Same physical-state check as the mouse path, using the Space virtual key constant:
            // if Space was already released while the engine started, the session is released
            // instead of opened.
            if ((GetAsyncKeyState(VirtualKeySpace) & 0x8000) == 0)
            {
                ForceReleaseRoomPushToTalk("space released while voice engine was starting");
                e.Handled = true;
                return;
            }

            BeginPttCertificationInput(PttCertificationInputPath.Keyboard, "button space down");
            roomPushToTalkState.BeginKeyboardSession();
            StartRoomPushToTalkSafetyWatchdog();

            SetRoomPushToTalk(true, "ptt space down");
            SendVoiceJoin(false);
            UpdateVoiceButtons();

            e.Handled = true;
        }

        /// <summary>
        /// Only Space releases here; other keys pass through unhandled.
        /// </summary>
        private void PushToTalkButton_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e == null || e.Key != Key.Space)
            {
                return;
            }

            ForceReleaseRoomPushToTalk("button key up");
            e.Handled = true;
        }

        /// <summary>
        /// Fires whenever the button loses capture, including capture taken away by the system, so
        /// a hold cannot survive without capture. The drag-off flag is consumed the same way as in
        /// mouse-up.
        /// </summary>
        private void PushToTalkButton_LostMouseCapture(object sender, MouseEventArgs e)
        {
            bool draggedOffDuringHold = pttCertificationPointerLeftWhileHeld;
            pttCertificationPointerLeftWhileHeld = false;

            ForceReleaseRoomPushToTalk(draggedOffDuringHold ? "lost mouse capture after drag off" : "lost mouse capture");
        }

        /// <summary>
        /// Losing focus means the button will not see the Space key-up, so the session is released
        /// now.
        /// </summary>
        private void PushToTalkButton_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ForceReleaseRoomPushToTalk("lost keyboard focus");
        }

        /// <summary>
        /// Toggles the attachment dock. When opening, capabilities are invalidated and permission
        /// presentation refreshed first, so the dock opens with current sharing state; closing
        /// skips that work.
        /// </summary>
        private void AttachmentDockButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();

                if (AttachmentDockPopup != null)
                {
                    bool opening = !AttachmentDockPopup.IsOpen;
                    if (opening)
                    {
                        conferenceLifecycle.InvalidateCapabilities();
                        ApplyConferenceCapabilityToMainButton(forceCheck: true);
                        RefreshSharingPermissionPresentation();
                    }
                    AttachmentDockPopup.IsOpen = opening;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("AttachmentDockButton_Click failed.", ex);
            }
        }

        private void AttachmentDockCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();

                if (AttachmentDockPopup != null)
                {
                    AttachmentDockPopup.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("AttachmentDockCloseButton_Click failed.", ex);
            }
        }

        /// <summary>
        /// Shares one file or image with the current room. It checks the connection and room
        /// permission, picks and validates a file, then uploads it. It confirms the same connection
        /// session and room (case-insensitive) are still current, then posts an "MSG|" packet and
        /// echoes the message locally. Failures after the upload starts are raised as IOException
        /// so the catch block reports them. The finally block re-enables the share controls on
        /// every exit, including the early returns.
        /// </summary>
        private async Task ShareFileOrImage(bool imageOnly)
        {
            try
            {
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("Join a room before sharing files.");
                    return;
                }

                if (!EnsureCurrentRoomShareAllowed(imageOnly))
                {
                    return;
                }

                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.ValidateNames = true;
                // A shortcut resolves to its target, so the extension and size checks below apply
                // to the real file and not to the link.
                dialog.DereferenceLinks = true;

                if (imageOnly)
                {
                    dialog.Title = "Share Image";
                    dialog.Filter =
                        "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.webp|" +
                        "PNG|*.png|" +
                        "JPG / JPEG|*.jpg;*.jpeg|" +
                        "GIF|*.gif|" +
                        "WebP|*.webp";
                }
                else
                {
                    dialog.Title = "Share File";
                    dialog.Filter =
                        "Allowed Files|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.txt;*.zip;*.rar;*.7z;*.docx;*.xlsx|" +
                        "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|" +
                        "Documents|*.pdf;*.txt;*.docx;*.xlsx|" +
                        "Archives|*.zip;*.rar;*.7z";
                }

                bool? selected = dialog.ShowDialog(this);

                if (selected != true)
                {
                    return;
                }

                string selectedPath = dialog.FileName;

                // Rechecked after the dialog because the file can be removed between selection and
                // this point.
                if (String.IsNullOrWhiteSpace(selectedPath) || !File.Exists(selectedPath))
                {
                    PlayErrorSound();
                    AddSystemMessage("Selected file was not found.");
                    return;
                }

                FileInfo fileInfo = new FileInfo(selectedPath);
                // Path.GetExtension keeps the leading dot and returns empty for a name without
                // one, which both allow-list methods reject. Example: "Photo.JPG" gives ".jpg".
                string extension = Path.GetExtension(fileInfo.Name).ToLowerInvariant();
                string shareKindName = imageOnly ? "image" : "file";

                // The dialog filter is only a default view and the user can type any name, so the
                // extension is enforced here as well.
                if (imageOnly && !IsAllowedImageExtension(extension))
                {
                    PlayErrorSound();
                    AddSystemMessage("Image type blocked. Allowed: PNG, JPG, JPEG, GIF, WEBP.");
                    return;
                }

                if (!imageOnly && !IsAllowedFileExtension(extension))
                {
                    PlayErrorSound();
                    AddSystemMessage("File type blocked for safety.");
                    AddSystemMessage("Allowed: images, PDF, TXT, ZIP, RAR, 7Z, DOCX, XLSX.");
                    return;
                }

                // Both limits are 200 × 1024 × 1024 = 209,715,200 bytes, which FormatFileSize
                // shows as "200.0 MB".
                const long maxImageBytes = 200L * 1024L * 1024L;
                const long maxNormalFileBytes = 200L * 1024L * 1024L;
                long maxBytes = imageOnly ? maxImageBytes : maxNormalFileBytes;

                // Zero-length files are refused before any upload is started.
                if (fileInfo.Length <= 0)
                {
                    PlayErrorSound();
                    AddSystemMessage("The selected file is empty and cannot be uploaded.");
                    return;
                }

                if (fileInfo.Length > maxBytes)
                {
                    PlayErrorSound();
                    AddSystemMessage("File is too large. Max allowed: " + FormatFileSize(maxBytes));
                    return;
                }

                // The work ticket and room are captured before the upload await, so the
                // post-upload check can detect a reconnect or room change that happened while
                // uploading.
                var uploadTicket = CaptureConnectionSessionWorkTicket();
                string uploadRoom = roomName ?? String.Empty;
                AddSystemMessage("Uploading " + fileInfo.Name + "...");
                // Share controls stay disabled for the whole upload and send; the finally block
                // turns them back on.
                SetFileShareButtonsEnabled(false);

                FileUploadResult uploadResult = await UploadFileToServer(selectedPath, shareKindName);

                if (uploadResult == null || !uploadResult.Success)
                {
                    PlayErrorSound();

                    if (uploadResult != null && !String.IsNullOrWhiteSpace(uploadResult.ErrorMessage))
                    {
                        AddSystemMessage("Upload failed: " + uploadResult.ErrorMessage);
                    }
                    else
                    {
                        AddSystemMessage("Upload failed.");
                    }

                    return;
                }

                // Throwing instead of returning routes a stale upload through the catch, so the
                // user gets an error sound and a message rather than a silent drop.
                if (!IsCurrentConnectionSessionWork(uploadTicket) ||
                    !String.Equals(uploadRoom, roomName ?? String.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("The upload completed after the room or connection changed, so it was not posted.");
                }

                if (imageOnly)
                {
                    // Registers the uploaded URL against the local file path, so the image can be
                    // linked to the local copy rather than only the uploaded one.
                    Services.AsyncImageLoader.RegisterLocalUploadedImage(uploadResult.Url, selectedPath);
                }

                string shareMessage = BuildSharedFileChatMessage(uploadResult);

                // The connection is checked again after the upload await, because the writer can
                // be closed while the upload runs.
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    throw new IOException("The upload completed, but the chat connection closed before the file message could be sent.");
                }

                try
                {
                    // The room chat packet is "MSG|" followed by the message. The message is shown
                    // locally only after the send succeeds, so a failed send never leaves a
                    // message that the room did not receive.
                    await SendCurrentServerPacketAsync("MSG|" + shareMessage);
                }
                catch (Exception sendException)
                {
                    throw new IOException("The file uploaded successfully, but its chat message could not be sent. Reconnect and share it again.", sendException);
                }

                AddChatMessage(GetLocalChatDisplayName() + ": " + shareMessage);
                AddSystemMessage("Shared: " + uploadResult.OriginalFileName + " (" + FormatFileSize(uploadResult.SizeBytes) + ")");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShareFileOrImage failed. Restoring file-share controls.", ex);

                PlayErrorSound();
                // The exception text is cleaned of pipes and line breaks before display.
                AddSystemMessage("File sharing failed: " + CleanFileShareText(ex.Message));
            }
            finally
            {
                SetFileShareButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Routes a private-share status line. Null or blank text is ignored. Errors are logged as
        /// warnings and others as info. The line goes into the private window when its dispatcher
        /// is running and the window is loaded and visible, and otherwise falls back to the main
        /// window's system messages.
        /// </summary>
        private void ReportPrivateShareFeedback(PrivateChatRuntimeWindow privateWindow, string message, bool isError)
        {
            string cleaned = message == null ? String.Empty : message.Trim();
            if (cleaned.Length == 0)
            {
                return;
            }

            if (isError)
            {
                AppLogger.Warn("PRIVATE SHARE: " + cleaned);
            }
            else
            {
                AppLogger.Info("PRIVATE SHARE: " + cleaned);
            }

            if (privateWindow != null &&
                privateWindow.Dispatcher != null &&
                !privateWindow.Dispatcher.HasShutdownStarted &&
                !privateWindow.Dispatcher.HasShutdownFinished)
            {
                if (privateWindow.IsLoaded && privateWindow.IsVisible)
                {
                    privateWindow.AddMessage("[SYSTEM] " + cleaned);
                    return;
                }
            }

            AddSystemMessage(cleaned);
        }

        /// <summary>
        /// Private counterpart of ShareFileOrImage. It has the same validation and 200 MB limits,
        /// but the picker is owned by the private window and the upload uses the variant without
        /// main-window presentation. It sends a "PMSESSIONMSG" packet when the window has a private
        /// session id, and a plain "PM" packet otherwise. Foreground is restored to the private
        /// window after the picker, around the upload and after sending. The finally block
        /// re-enables the private controls, closes main transient UI again and restores foreground.
        /// </summary>
        private async Task ShareFileOrImageToPrivateTarget(string targetUser, bool imageOnly, PrivateChatRuntimeWindow privateWindow)
        {
            try
            {
                // Close any opened popup/mini menu before and after the private
                // picker, even if the user escapes the picker without choosing.
                CloseMainTransientUiForPrivateChat();
                PlayButtonClickSound();

                // The target is cleaned before use, so a name that cleans to blank is refused as
                // an empty target.
                targetUser = CleanNetworkText(targetUser);
                if (String.IsNullOrWhiteSpace(targetUser))
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "Private file share target was empty.", true);
                    return;
                }

                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "Join a room before private file sharing.", true);
                    return;
                }

                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.ValidateNames = true;
                dialog.DereferenceLinks = true;

                if (imageOnly)
                {
                    dialog.Title = "Private Share Image To " + targetUser;
                    dialog.Filter =
                        "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.webp|" +
                        "PNG|*.png|" +
                        "JPG / JPEG|*.jpg;*.jpeg|" +
                        "GIF|*.gif|" +
                        "WebP|*.webp";
                }
                else
                {
                    dialog.Title = "Private Share File To " + targetUser;
                    dialog.Filter =
                        "Allowed Files|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.txt;*.zip;*.rar;*.7z;*.docx;*.xlsx|" +
                        "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|" +
                        "Documents|*.pdf;*.txt;*.docx;*.xlsx|" +
                        "Archives|*.zip;*.rar;*.7z";
                }

                // The file picker is owned by the originating private window.
                if (privateWindow == null || !privateWindow.IsLoaded || !privateWindow.IsVisible)
                {
                    AppLogger.Warn("Private image/file share was cancelled because its originating PM window is no longer available.");
                    return;
                }

                // Passing the private window as owner makes the dialog modal to that window rather
                // than the main window.
                bool? selected = dialog.ShowDialog(privateWindow);

                RestorePrivateChatForegroundNow(privateWindow, "private file picker close");

                if (selected != true)
                {
                    return;
                }

                string selectedPath = dialog.FileName;

                if (String.IsNullOrWhiteSpace(selectedPath) || !File.Exists(selectedPath))
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "Selected file was not found.", true);
                    return;
                }

                FileInfo fileInfo = new FileInfo(selectedPath);
                string extension = Path.GetExtension(fileInfo.Name).ToLowerInvariant();
                string shareKindName = imageOnly ? "image" : "file";

                if (imageOnly && !IsAllowedImageExtension(extension))
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "Image type blocked. Allowed: PNG, JPG, JPEG, GIF, WEBP.", true);
                    return;
                }

                if (!imageOnly && !IsAllowedFileExtension(extension))
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "File type blocked for safety.", true);
                    ReportPrivateShareFeedback(privateWindow, "Allowed: images, PDF, TXT, ZIP, RAR, 7Z, DOCX, XLSX.", false);
                    return;
                }

                const long maxImageBytes = 200L * 1024L * 1024L;
                const long maxNormalFileBytes = 200L * 1024L * 1024L;
                long maxBytes = imageOnly ? maxImageBytes : maxNormalFileBytes;

                if (fileInfo.Length <= 0)
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "The selected file is empty and cannot be uploaded.", true);
                    return;
                }

                if (fileInfo.Length > maxBytes)
                {
                    PlayErrorSound();
                    ReportPrivateShareFeedback(privateWindow, "File is too large. Max allowed: " + FormatFileSize(maxBytes), true);
                    return;
                }

                var privateUploadTicket = CaptureConnectionSessionWorkTicket();
                string privateUploadRoom = roomName ?? String.Empty;
                string privateUploadTarget = targetUser;
                // The session id is captured before the upload; blank means no private session,
                // and the send later falls back to a PM packet.
                string privateUploadSessionId = privateWindow != null && privateWindow.HasPrivateSession
                    ? CleanNetworkText(privateWindow.PrivateSessionId)
                    : String.Empty;
                AppLogger.Info("PRIVATE SHARE: Uploading private " + shareKindName + " to " + targetUser + ": " + fileInfo.Name);
                if (privateWindow != null)
                {
                    privateWindow.SetPrivateFileShareButtonsEnabled(false);
                    privateWindow.AddMessage("[SYSTEM] Uploading " + fileInfo.Name + "...");
                }
                RestorePrivateChatForegroundNow(privateWindow, "private upload start");

                // Uses the upload variant without main-window presentation, so a private share
                // does not post upload progress in the main chat.
                FileUploadResult uploadResult = await UploadFileToServerWithoutMainPresentation(selectedPath, shareKindName);
                RestorePrivateChatForegroundNow(privateWindow, "private upload completion");

                if (uploadResult == null || !uploadResult.Success)
                {
                    PlayErrorSound();

                    string failedMessage = "Upload failed.";
                    if (uploadResult != null && !String.IsNullOrWhiteSpace(uploadResult.ErrorMessage))
                    {
                        failedMessage = "Upload failed: " + uploadResult.ErrorMessage;
                    }

                    ReportPrivateShareFeedback(privateWindow, failedMessage, true);
                    return;
                }

                // Post-upload guard: the connection ticket, room, target and the window's current
                // session id must all still match what was captured, compared case-insensitively.
                // Any mismatch throws so the catch reports it in the private window.
                if (!IsCurrentConnectionSessionWork(privateUploadTicket) ||
                    !String.Equals(privateUploadRoom, roomName ?? String.Empty, StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(privateUploadTarget, targetUser, StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(privateUploadSessionId, privateWindow != null && privateWindow.HasPrivateSession ? CleanNetworkText(privateWindow.PrivateSessionId) : String.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("The private upload completed after the target, room, session, or connection changed, so it was not posted.");
                }

                if (imageOnly)
                {
                    Services.AsyncImageLoader.RegisterLocalUploadedImage(uploadResult.Url, selectedPath);
                }

                string shareMessage = BuildSharedFileChatMessage(uploadResult);

                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    throw new IOException("The upload completed, but the chat connection closed before the private file message could be sent.");
                }

                try
                {
                    // Session packet layout is "PMSESSIONMSG|sessionId|message"; the fallback is
                    // "PM|targetUser|message". The session id has passed CleanNetworkText.
                    if (!String.IsNullOrWhiteSpace(privateUploadSessionId))
                    {
                        await SendCurrentServerPacketAsync("PMSESSIONMSG|" + privateUploadSessionId + "|" + shareMessage);
                    }
                    else
                    {
                        await SendCurrentServerPacketAsync("PM|" + targetUser + "|" + shareMessage);
                    }

                    RestorePrivateChatForegroundNow(privateWindow, "private share send");
                }
                catch (Exception sendException)
                {
                    throw new IOException("The file uploaded successfully, but its private message could not be sent. Reconnect and share it again.", sendException);
                }

                // The local sender copy is inserted only for the plain PM path; with a session id,
                // no local line is added here.
                if (privateWindow != null && String.IsNullOrWhiteSpace(privateUploadSessionId))
                {
                    string localMessage = GetLocalChatDisplayName() + ": " + shareMessage;
                    if (imageOnly)
                    {
                        // The sender preview uses the original local file.
                        privateWindow.AddLocalImageMessage(GetLocalChatDisplayName(), selectedPath, uploadResult.Url, localMessage);
                    }
                    else
                    {
                        privateWindow.AddMessage(localMessage);
                    }
                    AppLogger.Info("Private image/file sender preview inserted locally for " + targetUser + (imageOnly ? " using the original full local path." : "."));
                }

                AppLogger.Info("PRIVATE SHARE: Shared with " + targetUser + ": " + uploadResult.OriginalFileName + " (" + FormatFileSize(uploadResult.SizeBytes) + ")");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShareFileOrImageToPrivateTarget failed. Restoring private file-share controls.", ex);

                PlayErrorSound();

                // The same cleaned exception text is routed through ReportPrivateShareFeedback, so
                // it reaches the private window or falls back to the main log.
                string failedText = "Private file sharing failed: " + CleanFileShareText(ex.Message);

                ReportPrivateShareFeedback(privateWindow, failedText, true);
            }
            finally
            {
                if (privateWindow != null)
                {
                    privateWindow.SetPrivateFileShareButtonsEnabled(true);
                }

                CloseMainTransientUiForPrivateChat();
                RestorePrivateChatForeground(privateWindow);
            }
        }

        /// <summary>
        /// Disabling turns off the dock, image and file buttons and turns on the cancel-upload
        /// button. Enabling gates the image and file buttons on the room's current permissions and
        /// refreshes the permission display, but leaves the cancel button's state unchanged.
        /// </summary>
        private void SetFileShareButtonsEnabled(bool enabled)
        {
            try
            {
                if (AttachmentDockButton != null)
                {
                    AttachmentDockButton.IsEnabled = enabled;
                }

                if (ShareImageButton != null)
                {
                    ShareImageButton.IsEnabled = enabled && CanShareImageInCurrentRoom();
                }

                if (ShareFileButton != null)
                {
                    ShareFileButton.IsEnabled = enabled && CanShareFileInCurrentRoom();
                }

                if (enabled)
                {
                    RefreshSharingPermissionPresentation();
                }

                if (CancelFileUploadButton != null && !enabled)
                {
                    CancelFileUploadButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetFileShareButtonsEnabled failed.", ex);
            }
        }

        /// <summary>
        /// Exact match against five lowercase image extensions including the dot. Null, blank or
        /// dotless input returns false. Example: ".JPEG" becomes ".jpeg" and is accepted, while
        /// ".jfif" is refused.
        /// </summary>
        private bool IsAllowedImageExtension(string extension)
        {
            if (String.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            extension = extension.ToLowerInvariant();

            return extension == ".png" ||
                   extension == ".jpg" ||
                   extension == ".jpeg" ||
                   extension == ".gif" ||
                   extension == ".webp";
        }

        /// <summary>
        /// The general allow-list is the image list plus seven document and archive extensions, so
        /// anything image-only accepts is also accepted here.
        /// </summary>
        private bool IsAllowedFileExtension(string extension)
        {
            if (IsAllowedImageExtension(extension))
            {
                return true;
            }

            if (String.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            extension = extension.ToLowerInvariant();

            return extension == ".pdf" ||
                   extension == ".txt" ||
                   extension == ".zip" ||
                   extension == ".rar" ||
                   extension == ".7z" ||
                   extension == ".docx" ||
                   extension == ".xlsx";
        }

        /// <summary>
        /// Makes text safe to embed in a pipe-delimited line. It removes "|", turns CR and LF into
        /// spaces, trims, and collapses runs of spaces. Example: "a|b\r\n  c" becomes "ab c". Blank
        /// input or any exception returns an empty string.
        /// </summary>
        private string CleanFileShareText(string value)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    return "";
                }

                value = value.Replace("|", "");
                value = value.Replace("\r", " ");
                value = value.Replace("\n", " ");
                value = value.Trim();

                // Each pass halves runs of spaces, so the loop ends once no double space remains.
                while (value.Contains("  "))
                {
                    value = value.Replace("  ", " ");
                }

                return value;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CleanFileShareText failed.", ex);
                return "";
            }
        }

        /// <summary>
        /// Binary units with one decimal place. Example: 1536 gives 1.5 KB, and 209,715,200 gives
        /// "200.0 MB". Values under 1024, including negative ones, are shown in plain bytes, and
        /// anything 1024 KB or more is shown in MB.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes.ToString() + " B";
            }

            double kb = bytes / 1024.0;

            if (kb < 1024.0)
            {
                return kb.ToString("0.0") + " KB";
            }

            double mb = kb / 1024.0;

            return mb.ToString("0.0") + " MB";
        }

        /// <summary>
        /// Cancels any expected room join, then atomically increments and returns the new
        /// generation, so code holding an older number can tell it no longer owns the connection.
        /// </summary>
        private int BeginNewConnectionGeneration()
        {
            CancelExpectedRoomJoin("new connection generation");
            return System.Threading.Interlocked.Increment(ref connectionGeneration);
        }

        /// <summary>
        /// Volatile read, so threads other than the one that incremented the counter see the latest
        /// generation.
        /// </summary>
        private int CurrentConnectionGeneration
        {
            get { return System.Threading.Volatile.Read(ref connectionGeneration); }
        }

        /// <summary>
        /// A connection counts as owned only when the generation and both the client and reader
        /// references still match the live fields; a reconnect changes at least the generation.
        /// </summary>
        private bool OwnsConnection(int expectedGeneration, TcpClient expectedClient, StreamReader expectedReader)
        {
            return expectedGeneration == CurrentConnectionGeneration &&
                   ReferenceEquals(client, expectedClient) &&
                   ReferenceEquals(reader, expectedReader);
        }

        /// <summary>
        /// Closes only what the caller owns. With a stale generation or a replaced client, only the
        /// passed objects are disposed, and the live connection's fields are left untouched. Only
        /// when both match are the shared fields closed through SafeCloseClient.
        /// </summary>
        private void SafeCloseOwnedConnection(int expectedGeneration, TcpClient expectedClient, StreamReader expectedReader, StreamWriter expectedWriter)
        {
            if (expectedGeneration != CurrentConnectionGeneration)
            {
                CloseDetachedConnection(expectedClient, expectedReader, expectedWriter);
                return;
            }

            if (!ReferenceEquals(client, expectedClient))
            {
                CloseDetachedConnection(expectedClient, expectedReader, expectedWriter);
                return;
            }

            SafeCloseClient();
        }

        /// <summary>
        /// Disposes the reader, then the writer, then the client, each in its own try block, so one
        /// failure does not stop the others; errors are discarded and no shared field is touched.
        /// </summary>
        private static void CloseDetachedConnection(TcpClient detachedClient, StreamReader detachedReader, StreamWriter detachedWriter)
        {
            try
            {
                if (detachedReader != null)
                {
                    detachedReader.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                if (detachedWriter != null)
                {
                    detachedWriter.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                if (detachedClient != null)
                {
                    detachedClient.Close();
                    detachedClient.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tears down the live connection in reader, writer, client order. Each field is set to
        /// null even when disposal throws, so later null checks treat it as gone and no second
        /// disposal is attempted. Each failure is logged separately.
        /// </summary>
        private void SafeCloseClient()
        {
            try
            {
                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
            }
            catch (Exception ex)
            {
                // Transport cleanup must not silently erase useful diagnostics.
                AppLogger.Error("SafeCloseClient failed.", ex);
                reader = null;
            }

            try
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SafeCloseClient failed.", ex);
                writer = null;
            }

            try
            {
                if (client != null)
                {
                    client.Close();
                    client.Dispose();
                    client = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SafeCloseClient failed.", ex);
                client = null;
            }
        }
    }
}
