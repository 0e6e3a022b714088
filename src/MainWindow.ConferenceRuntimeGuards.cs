/*
 * Holds the main window's camera conference entry points: menu invites and calls, joining from an
 * incoming request, opening the conference window, and a wiring self-check. Most of them clean
 * their user or room input and require an active chat connection with a writer. They call
 * EnsureCameraMediaEngineReady before using the media service. Each catches every exception,
 * logging it and posting a message instead of throwing. The controller's LastWireCheck and
 * PanelOpenCount fields feed the wiring status text shown in the panel.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using ObneBex.Services.Camera;

namespace ObneBex
{
    public partial class MainWindow
    {
        private async Task SendCameraConferenceAttentionFallbackAsync(string targetUser, string kind)
        {
            try
            {
                targetUser = CleanNetworkText(targetUser);
                kind = CleanNetworkText(kind).ToUpperInvariant();
                // Nothing is sent when the target is blank or the chat connection or writer is
                // missing.
                if (string.IsNullOrWhiteSpace(targetUser) || !IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    return;
                }

                // While a private conference is active this fallback is skipped entirely.
                if (ConferencePrivateSessionActive)
                {
                    return;
                }
                string packet = "[CAMERA ALERT]|" + kind + "|" + CleanNetworkText(username) + "|" + CleanNetworkText(GetCameraConferenceSignalScope());
                // The alert travels as a chat PM in the form "PM|target|[CAMERA
                // ALERT]|KIND|sender|scope", with the kind upper-cased.
                await SendCurrentServerPacketAsync("PM|" + targetUser + "|" + packet);
                AddCameraConferenceHistory("PM FALLBACK " + kind + " sent to " + targetUser);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendCameraConferenceAttentionFallbackAsync failed.", ex);
                AddCameraConferenceHistory("PM FALLBACK failed: " + ex.Message);
            }
        }

        private async Task JoinCameraConferenceFromIncomingAsync(string inviteFrom, string inviteRoom, bool sendInviteAccept)
        {
            try
            {
                inviteFrom = CleanUserDisplayName(inviteFrom);
                inviteRoom = CleanDisplayText(inviteRoom);
                if (string.IsNullOrWhiteSpace(inviteRoom))
                {
                    // An invite without a room joins the current signal scope instead.
                    inviteRoom = GetCameraConferenceSignalScope();
                }

                EnsureCameraMediaEngineReady();
                cameraConferenceController.Joined = true;
                cameraConferenceController.Room = inviteRoom;
                await cameraConferenceController.MediaService.JoinRoomAsync(inviteRoom);
                cameraConferenceController.MediaService.UpsertParticipant(username, inviteRoom, cameraConferenceController.CameraOn, cameraConferenceController.MicrophoneOn, cameraConferenceController.ScreenShareOn);
                if (!string.IsNullOrWhiteSpace(inviteFrom))
                {
                    // The inviter is added with camera and microphone on and no screen share, and
                    // a remote tile is created for them right away.
                    cameraConferenceController.MediaService.UpsertParticipant(inviteFrom, inviteRoom, true, true, false);
                    GetOrCreateCameraConferenceRemoteTile(inviteFrom);
                }
                await SendCameraConferenceJoinSignalAsync();
                // ACCEPT is sent only when asked for and only after the JOIN signal, carrying the
                // room as "ROOM=<room>".
                if (sendInviteAccept && !string.IsNullOrWhiteSpace(inviteFrom))
                {
                    await SendCameraConferenceSignalAsync("ACCEPT", inviteFrom, "ROOM=" + CleanNetworkText(inviteRoom));
                }
                RefreshCameraConferenceParticipantRows();
                RefreshCameraConferenceVideoTiles();
                MarkCameraConferenceCallStatus("joined-camera");
                AddCameraConferenceHistory("JOINED camera from incoming request by " + inviteFrom);
                AddSystemMessage("[CAMERA] Joined camera room from incoming request" + (string.IsNullOrWhiteSpace(inviteFrom) ? "." : " by " + inviteFrom + "."));
            }
            catch (Exception ex)
            {
                AppLogger.Error("JoinCameraConferenceFromIncomingAsync failed.", ex);
                AddSystemMessage("[CAMERA] Join camera from incoming request failed: " + ex.Message);
            }
        }

        private string BuildCameraConferenceWiringStatusText()
        {
            try
            {
                // The open count is formatted with the invariant culture, so the text does not
                // change with the user's locale.
                return "Wiring: " + cameraConferenceController.LastWireCheck + " | Opens=" + cameraConferenceController.PanelOpenCount.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Error("BuildCameraConferenceWiringStatusText failed.", ex);
                // Any failure in building the text returns this fixed string instead.
                return "Wiring: unavailable";
            }
        }

        private void UpdateCameraConferenceWiringStatusText()
        {
            try
            {
                if (cameraConferenceUi.WiringStatusText != null)
                {
                    cameraConferenceUi.WiringStatusText.Text = BuildCameraConferenceWiringStatusText();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdateCameraConferenceWiringStatusText failed.", ex);
            }
        }

        private void OpenCameraConferencePanelFromMainButton()
        {
            try
            {
                // Every open attempt is counted. LastWireCheck moves from "opening" to
                // "panel-open", or to "open-failed" if anything throws.
                cameraConferenceController.PanelOpenCount++;
                cameraConferenceController.LastWireCheck = "opening";
                EnsureCameraMediaEngineReady();
                AddCameraConferenceHistory("MAIN CAMERA BUTTON opened panel");
                ShowCameraConferenceWindow();
                cameraConferenceController.LastWireCheck = "panel-open";
                UpdateCameraConferenceWiringStatusText();
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenCameraConferencePanelFromMainButton failed.", ex);
                PlayErrorSound();
                cameraConferenceController.LastWireCheck = "open-failed";
                AddSystemMessage("[SYSTEM] Camera conference panel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs five checks, each adding to ok or warnings: media service, local tile, connection
        /// with writer, WebRTC engine status, and accept button. Example: with only the engine not
        /// ready, the result is "OK=4 WARN=1".
        /// </summary>
        private void RunCameraConferenceWiringAudit()
        {
            try
            {
                int ok = 0;
                int warnings = 0;
                AddCameraConferenceHistory("WIRE CHECK started");

                if (cameraConferenceController.MediaService != null)
                {
                    ok++;
                }
                else
                {
                    warnings++;
                    AddSystemMessage("[CAMERA] Wiring warning: media service is missing.");
                }

                if (cameraConferenceController.LocalTile != null)
                {
                    ok++;
                }
                else
                {
                    warnings++;
                    AddSystemMessage("[CAMERA] Wiring warning: local tile is not ready yet.");
                }

                if (IsConnectionActive(CurrentConnectionRoomState) && writer != null)
                {
                    ok++;
                }
                else
                {
                    warnings++;
                    AddSystemMessage("[CAMERA] Wiring note: chat server is not connected, so VIDEO/PM signals cannot be sent yet.");
                }

                // If the media service is missing, reading NativeStatus throws. The failure is
                // caught here and counted as one more warning, with no extra message.
                try
                {
                    NativeWebRtcStatus status = cameraConferenceController.MediaService.NativeStatus;
                    if (status != null && status.IsAvailable)
                    {
                        ok++;
                    }
                    else
                    {
                        warnings++;
                        AddSystemMessage("[CAMERA] Wiring note: WebRTC engine is not ready. Press ENGINE CHECK.");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("RunCameraConferenceWiringAudit failed.", ex);
                    warnings++;
                }

                if (cameraConferenceUi.AcceptButton != null)
                {
                    ok++;
                }
                else
                {
                    warnings++;
                    AddSystemMessage("[CAMERA] Wiring warning: ACCEPT button reference is not attached.");
                }

                cameraConferenceController.LastWireCheck = "OK=" + ok.ToString(CultureInfo.InvariantCulture) + " WARN=" + warnings.ToString(CultureInfo.InvariantCulture);
                UpdateCameraConferenceWiringStatusText();
                UpdateCameraConferenceDiagnosticsText();
                AddCameraConferenceHistory("WIRE CHECK " + cameraConferenceController.LastWireCheck);
                AddSystemMessage("[CAMERA] Wire check complete: " + cameraConferenceController.LastWireCheck + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("RunCameraConferenceWiringAudit failed.", ex);
                cameraConferenceController.LastWireCheck = "failed";
                UpdateCameraConferenceWiringStatusText();
                AddSystemMessage("[CAMERA] Wire check failed: " + ex.Message);
            }
        }

        private void ShowCameraConferenceWindow()
        {
            try
            {
                EnsureCameraMediaEngineReady();
                // An existing conference window is focused instead of opening a second one.
                if (cameraConferenceController.WindowCoordinator.TryFocusExisting())
                {
                    return;
                }

                cameraConferenceController.ActiveWindow = cameraConferenceController.WindowCoordinator.CreateAndShow(this, null, ActiveVideoConferenceWindow_Closed);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowCameraConferenceWindow failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CONFERENCE ERROR] " + ex.GetBaseException().Message);
            }
        }

        private async Task InviteSelectedUserToCameraConferenceAsync(string selectedUser)
        {
            try
            {
                selectedUser = CleanUserDisplayName(selectedUser);
                if (string.IsNullOrWhiteSpace(selectedUser) || CameraConferenceIsMe(selectedUser))
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Select another user before sending a camera conference invite.");
                    return;
                }

                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Connect to a room before sending a camera invite.");
                    return;
                }

                EnsureCameraMediaEngineReady();

                // If not yet joined, the local user first joins the current scope and announces
                // it, so the invitee has a room to join. The invite then carries that scope as
                // "ROOM=<scope>".
                if (!cameraConferenceController.Joined)
                {
                    cameraConferenceController.Joined = true;
                    string conferenceScope = GetCameraConferenceSignalScope();
                    cameraConferenceController.Room = conferenceScope;
                    await cameraConferenceController.MediaService.JoinRoomAsync(conferenceScope);
                    cameraConferenceController.MediaService.UpsertParticipant(username, conferenceScope, cameraConferenceController.CameraOn, cameraConferenceController.MicrophoneOn, cameraConferenceController.ScreenShareOn);
                    await SendCameraConferenceJoinSignalAsync();
                }

                await SendCameraConferenceSignalAsync("INVITE", selectedUser, "ROOM=" + CleanNetworkText(GetCameraConferenceSignalScope()));
                AddCameraConferenceHistory("RIGHT CLICK invite sent to " + selectedUser);
                AddSystemMessage("[CAMERA] Camera conference invite sent to " + selectedUser + ".");
                ShowReapersProNotification("CAMERA INVITE SENT", "Camera conference invite sent to " + selectedUser + ".", false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("InviteSelectedUserToCameraConferenceAsync failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Right-click camera invite failed: " + ex.Message);
            }
        }

        private async Task StartPrivateCameraConferenceFromUserMenuAsync(string selectedUser)
        {
            try
            {
                selectedUser = CleanUserDisplayName(selectedUser);
                if (string.IsNullOrWhiteSpace(selectedUser) || CameraConferenceIsMe(selectedUser))
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Select another user before starting a private camera call.");
                    return;
                }

                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Connect to a room before starting a private camera call.");
                    return;
                }

                // The private call suite is opened and the call target set before the one-to-one
                // call starts. The conference window, if open, then reloads its state.
                OpenPrivateCallSuite(selectedUser);
                cameraConferenceController.CallTarget = selectedUser;
                await StartCameraConferenceOneToOneCallAsync();
                if (cameraConferenceController.ActiveWindow != null)
                {
                    cameraConferenceController.ActiveWindow.RefreshFromMainWindow();
                }

                AddCameraConferenceHistory("PRIVATE 1-ON-1 call started for " + selectedUser);
                AddSystemMessage("[CAMERA] Private 1-on-1 camera call started with " + selectedUser + ". Invite friends from the conference window to grow the call up to 10 people total.");
                ShowReapersProNotification("PRIVATE CAMERA CALL", "Calling " + selectedUser + ". Private conference capacity: 10 people.", false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartPrivateCameraConferenceFromUserMenuAsync failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Private camera call failed: " + ex.GetBaseException().Message);
            }
        }

        private async Task CallSelectedUserOnCameraConferenceAsync(string selectedUser)
        {
            try
            {
                selectedUser = CleanUserDisplayName(selectedUser);
                if (string.IsNullOrWhiteSpace(selectedUser) || CameraConferenceIsMe(selectedUser))
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Select another user before starting a camera call.");
                    return;
                }

                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("[CAMERA] Connect to a room before starting a camera call.");
                    return;
                }

                // Unlike the private variant, no call suite is opened and the conference window is
                // not refreshed.
                cameraConferenceController.CallTarget = selectedUser;
                await StartCameraConferenceOneToOneCallAsync();
                AddCameraConferenceHistory("RIGHT CLICK call started for " + selectedUser);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CallSelectedUserOnCameraConferenceAsync failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Right-click camera call failed: " + ex.Message);
            }
        }
    }
}
