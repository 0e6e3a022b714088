/*
 * Sends camera-conference control signals (join, leave, state and other actions) over the room
 * connection. The host supplies the connection, writer, user and room names, a text cleaner and
 * the UI feedback as delegates. SendAsync does the work for all three helpers: it checks the
 * connection, builds a packet through SignalingService, writes it, and records it in the
 * diagnostics. Failures are reported to the user and logged, never thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceOutboundSignalController
    {
        private readonly CameraConferenceController controller;
        private readonly Func<bool> isConnected;
        private readonly Func<StreamWriter> getWriter;
        private readonly Func<string> getUserName;
        private readonly Func<string> getRoomName;
        private readonly Func<string, string> cleanNetworkText;
        private readonly Action updateSignalStatus;
        private readonly Action<string> addSystemMessage;
        private readonly Action playErrorSound;
        private readonly Action<Exception> logFailure;

        internal CameraConferenceOutboundSignalController(
            CameraConferenceController controller,
            Func<bool> isConnected,
            Func<StreamWriter> getWriter,
            Func<string> getUserName,
            Func<string> getRoomName,
            Func<string, string> cleanNetworkText,
            Action updateSignalStatus,
            Action<string> addSystemMessage,
            Action playErrorSound,
            Action<Exception> logFailure)
        {
            this.controller = controller;
            this.isConnected = isConnected;
            this.getWriter = getWriter;
            this.getUserName = getUserName;
            this.getRoomName = getRoomName;
            this.cleanNetworkText = cleanNetworkText;
            this.updateSignalStatus = updateSignalStatus;
            this.addSystemMessage = addSystemMessage;
            this.playErrorSound = playErrorSound;
            this.logFailure = logFailure;
        }

        internal async Task SendAsync(string action, string targetUser, string payload)
        {
            // Every exception from cleaning, building or writing is caught, logged, followed by
            // the error sound and shown as a message. Callers' awaits therefore always complete
            // normally, even when no signal went out.
            try
            {
                StreamWriter writer = getWriter();
                // With no connection or no writer, nothing is sent and nothing is counted. The
                // user only hears the error sound and sees a prompt to connect.
                if (!isConnected() || writer == null) { playErrorSound(); addSystemMessage("[CAMERA] Connect to a room before using camera conference."); return; }
                // The action is cleaned and then upper-cased, so "join" goes on the wire as "JOIN"
                // and is recorded the same way.
                string cleanAction = cleanNetworkText(action).ToUpperInvariant();
                string cleanTarget = cleanNetworkText(targetUser);
                // The payload is not cleaned here. BuildPacket receives it raw, together with the
                // cleaner delegate.
                string packet = controller.SignalingService.BuildPacket(cleanAction, getUserName(), getRoomName(), cleanTarget, payload, cleanNetworkText);
                // CancellationToken.None means this write is never cancelled from here.
                await controller.SignalingService.SendAsync(writer, packet, System.Threading.CancellationToken.None);
                // Runs only after the write has finished, so a send that throws is not counted in
                // the sent-signal totals.
                controller.SignalingService.RecordSent(cleanAction, cleanTarget);
                updateSignalStatus();
                addSystemMessage("[CAMERA] Signal sent: " + cleanAction);
            }
            catch (Exception ex) { logFailure(ex); playErrorSound(); addSystemMessage("[CAMERA] Signal failed: " + ex.Message); }
        }

        internal async Task SendJoinAsync(bool cameraOn, bool microphoneOn)
        {
            // The session is marked joined before the signal goes out. Because SendAsync swallows
            // failures, it stays joined even if the JOIN packet was never sent.
            controller.SessionController.MarkJoined(getRoomName());
            // The payload reports the current toggles; for example, camera on and microphone off
            // gives "CAM=ON;MIC=OFF". The empty target is passed on to the packet as is.
            await SendAsync("JOIN", "", "CAM=" + (cameraOn ? "ON" : "OFF") + ";MIC=" + (microphoneOn ? "ON" : "OFF"));
        }

        internal async Task SendLeaveAsync()
        {
            await SendAsync("LEAVE", "", "");
            // MarkLeft runs after the send attempt whether or not it succeeded, because SendAsync
            // does not throw.
            controller.SessionController.MarkLeft();
        }

        internal Task SendStateAsync(bool cameraOn, bool microphoneOn, bool screenShareOn)
        {
            // Camera off, microphone on and screen share on gives "CAM=OFF;MIC=ON;SCREEN=ON". The
            // task from SendAsync is returned directly rather than awaited.
            string payload = "CAM=" + (cameraOn ? "ON" : "OFF") + ";MIC=" + (microphoneOn ? "ON" : "OFF") + ";SCREEN=" + (screenShareOn ? "ON" : "OFF");
            return SendAsync("STATE", "", payload);
        }
    }
}
