/*
 * Renders conference state into the window's controls. Attach stores the status line, the room and
 * device labels, the toggle buttons and a stage overlay, and any of these may be null, in which
 * case it is skipped. SetStatus writes the status line and, for errors, fills and shows the
 * overlay; a later non-error status that reads as a recovery hides it again. PresentMediaState
 * formats the room and device summaries, and PresentToggleState sets button captions, enabled
 * flags, tooltips and highlight from the flags it receives. Overlay titles are chosen by keyword
 * matches on the lower-cased message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceWindowStatePresenter
    {
        private TextBlock statusText;
        private TextBlock roomText;
        private TextBlock deviceText;
        private Button handsFreeButton;
        private Button pushToTalkButton;
        private Button cameraButton;
        private Button shareButton;
        private Button acceptButton;
        private Border stageOverlay;
        private TextBlock stageIcon;
        private TextBlock stageTitle;
        private TextBlock stageDetail;

        /// <summary>
        /// Attach may be called again to swap controls. Before the first call every field is null,
        /// so each render method does nothing.
        /// </summary>
        public void Attach(TextBlock status, TextBlock room, TextBlock device, Button handsFree, Button pushToTalk, Button camera, Button share, Button accept, Border overlay, TextBlock overlayIcon, TextBlock overlayTitle, TextBlock overlayDetail)
        {
            statusText = status;
            roomText = room;
            deviceText = device;
            handsFreeButton = handsFree;
            pushToTalkButton = pushToTalk;
            cameraButton = camera;
            shareButton = share;
            acceptButton = accept;
            stageOverlay = overlay;
            stageIcon = overlayIcon;
            stageTitle = overlayTitle;
            stageDetail = overlayDetail;
        }

        public void SetStatus(string value, bool error)
        {
            if (statusText == null) return;
            // A blank value shows "Ready". The error branch passes the original value on, and
            // ShowStageIssue puts in its own fallback text for a blank one.
            statusText.Text = string.IsNullOrWhiteSpace(value) ? "Ready" : value;
            // The normal colour passes through RczSkinManager.AdaptColor; the error colour is
            // fixed.
            statusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(255, 120, 140) : RczSkinManager.AdaptColor(Color.FromRgb(168, 188, 205)));
            if (error)
            {
                ShowStageIssue(value);
                return;
            }
            // Only a non-error status that passes IsRecoveryStatus hides an open overlay. For
            // example, "Camera started." hides it and "Camera disabled." leaves it visible.
            if (stageOverlay != null && stageOverlay.Visibility == Visibility.Visible && IsRecoveryStatus(value))
            {
                stageOverlay.Visibility = Visibility.Collapsed;
            }
        }

        public void PresentMediaState(CameraConferenceMediaState state, bool handsFree, bool hasCameraDevice)
        {
            if (state == null) return;
            if (roomText != null)
            {
                string room = string.IsNullOrWhiteSpace(state.RoomName) ? "Not joined" : state.RoomName;
                // Example: RoomName "Lobby" with Joined true gives "Room: Lobby  •  Connected"; a
                // blank name gives "Room: Not joined".
                roomText.Text = "Room: " + room + (state.Joined ? "  •  Connected" : "");
            }
            if (deviceText != null)
            {
                // Without a device the camera reads "No camera detected", whatever CameraEnabled
                // holds.
                string cameraState = hasCameraDevice ? (state.CameraEnabled ? "On" : "Off") : "No camera detected";
                deviceText.Text = "Preview: " + (state.PreviewRunning ? "Live" : "Stopped") + "  •  Camera: " + cameraState + "  •  Hands free: " + (handsFree ? "On" : "Off") + "  •  Mic: " + (state.MicrophoneEnabled ? "Open" : "Muted") + "  •  Share: " + (state.ScreenShareEnabled ? "Active" : "Off");
            }
            // With no camera device the overlay is forced and state.StatusText is not shown.
            // Otherwise non-blank status text is shown as a non-error, which can hide the overlay
            // through the recovery check.
            if (!hasCameraDevice)
            {
                ShowStageIssue("No camera was detected. Camera is Off. Connect a webcam, allow Windows camera access, then choose Retry Devices.");
            }
            else if (!string.IsNullOrWhiteSpace(state.StatusText))
            {
                SetStatus(state.StatusText, false);
            }
        }

        public void DismissStageIssue()
        {
            if (stageOverlay != null) stageOverlay.Visibility = Visibility.Collapsed;
        }

        private void ShowStageIssue(string message)
        {
            if (stageOverlay == null) return;
            string safe = string.IsNullOrWhiteSpace(message)
                ? "Conference media is temporarily unavailable."
                : message.Trim();
            string lower = safe.ToLowerInvariant();
            if (stageIcon != null)
            {
                // The circular-arrow icon appears for "network" or "disconnect"; any other message
                // gets "!".
                stageIcon.Text = lower.Contains("network") || lower.Contains("disconnect") ? "↻" : "!";
            }
            if (stageTitle != null)
            {
                // Tests run in order and the first match wins. Example: the no-camera message from
                // PresentMediaState contains none of the permission or busy words but does contain
                // "no camera", so the title is "NO CAMERA DEVICE".
                if (lower.Contains("permission") || lower.Contains("denied") || lower.Contains("privacy"))
                    stageTitle.Text = "CAMERA PERMISSION REQUIRED";
                else if (lower.Contains("already in use") || lower.Contains("camera is in use") || lower.Contains("device is being used") || lower.Contains("busy"))
                    stageTitle.Text = "CAMERA IS IN USE";
                else if (lower.Contains("no camera") || lower.Contains("no device") || lower.Contains("not detected"))
                    stageTitle.Text = "NO CAMERA DEVICE";
                else if (lower.Contains("preview"))
                    stageTitle.Text = "CAMERA PREVIEW FAILED";
                else if (lower.Contains("network") || lower.Contains("disconnect") || lower.Contains("ice"))
                    stageTitle.Text = "CONNECTION INTERRUPTED";
                else
                    stageTitle.Text = "CONFERENCE NEEDS ATTENTION";
            }
            if (stageDetail != null) stageDetail.Text = safe;
            stageOverlay.Visibility = Visibility.Visible;
        }

        private static bool IsRecoveryStatus(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string lower = value.ToLowerInvariant();
            // This is a plain substring test on the lower-cased text, so "Devices refreshed." and
            // "Ready" both count as recovery.
            return lower.Contains("ready") ||
                   lower.Contains("connected") ||
                   lower.Contains("refreshed") ||
                   lower.Contains("started");
        }

        /// <summary>
        /// Every button is disabled while busy. Hands-free and push-to-talk also need a microphone,
        /// the camera button needs a camera device, and accept needs an incoming invite.
        /// </summary>
        public void PresentToggleState(bool handsFree, bool pushToTalkHeld, bool cameraOn, bool screenSharing, bool busy, bool hasIncomingInvite, bool hasCameraDevice, bool hasMicrophoneDevice)
        {
            if (handsFreeButton != null)
            {
                handsFreeButton.Content = handsFree ? "● HANDS FREE ON" : "Hands free off";
                ApplyActivatedButtonVisual(handsFreeButton, handsFree, RczSkinManager.AdaptColor(Color.FromRgb(0, 235, 192)));
            }
            if (pushToTalkButton != null)
            {
                pushToTalkButton.Content = hasMicrophoneDevice ? (pushToTalkHeld ? "● TRANSMITTING" : "PUSH TO TALK") : "NO MICROPHONE";
                pushToTalkButton.IsEnabled = !busy && hasMicrophoneDevice;
                pushToTalkButton.ToolTip = hasMicrophoneDevice
                    ? "Hold to transmit conference voice"
                    : "No microphone detected. You can still listen and use conference chat.";
                ApplyActivatedButtonVisual(pushToTalkButton, pushToTalkHeld, RczSkinManager.AdaptColor(Color.FromRgb(0, 235, 192)));
            }
            if (handsFreeButton != null)
            {
                handsFreeButton.IsEnabled = !busy && hasMicrophoneDevice;
                handsFreeButton.ToolTip = hasMicrophoneDevice
                    ? (handsFree ? "Hands-free is active. Your microphone stays open." : "Turn on hands-free conference voice")
                    : "No microphone detected. You can still listen and use conference chat.";
            }
            if (shareButton != null)
            {
                shareButton.Content = screenSharing ? "● SHARING" : "Share screen";
                ApplyActivatedButtonVisual(shareButton, screenSharing, RczSkinManager.CurrentAccentSecondaryColor);
            }
            if (acceptButton != null) acceptButton.IsEnabled = !busy && hasIncomingInvite;
            if (cameraButton != null)
            {
                cameraButton.IsEnabled = !busy && hasCameraDevice;
                // The caption names the action a click performs, so a camera that is on shows
                // "Camera Off". The highlight below needs both the camera on and a device present.
                cameraButton.Content = !hasCameraDevice ? "No webcam" : (cameraOn ? "Camera Off" : "Camera On");
                ApplyActivatedButtonVisual(cameraButton, cameraOn && hasCameraDevice, RczSkinManager.CurrentUiAccentColor);
                cameraButton.ToolTip = !hasCameraDevice
                    ? "No webcam was detected. Connect a camera, allow Windows camera access, then use Retry Devices."
                    : (cameraOn ? "Turn your camera off" : "Turn your camera on");
            }
        }

        private static void ApplyActivatedButtonVisual(Button button, bool active, Color accentColor)
        {
            if (button == null) return;
            // An inactive button has its local values cleared so it falls back to its style; an
            // active one gets the Primary tone from RczSkinManager.
            if (!active)
            {
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
                button.ClearValue(Control.ForegroundProperty);
                button.ClearValue(UIElement.EffectProperty);
                return;
            }

            RczSkinManager.ApplyUnifiedButtonTone(button, RczButtonTone.Primary);
        }
    }
}
