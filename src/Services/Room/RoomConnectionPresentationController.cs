/*
 * Pushes connection, current-room and command state that the caller has already worked out onto
 * five WPF controls, and decides nothing about the connection itself. Each method touches one
 * control and returns early when that control was passed in as null, so the controller works with
 * any subset of controls. The calls are independent and may come in any order.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ObneBex.Services.Room
{
    /// <summary>
    /// Presents already-resolved connection, room, and command availability state.
    /// </summary>
    internal sealed class RoomConnectionPresentationController
    {
        private readonly TextBlock connectionStatusText;
        private readonly TextBlock currentRoomDisplayText;
        private readonly TextBox roomNameTextBox;
        private readonly Button joinRoomButton;
        private readonly Button disconnectButton;

        internal RoomConnectionPresentationController(
            TextBlock connectionStatusText,
            TextBlock currentRoomDisplayText,
            TextBox roomNameTextBox,
            Button joinRoomButton,
            Button disconnectButton)
        {
            this.connectionStatusText = connectionStatusText;
            this.currentRoomDisplayText = currentRoomDisplayText;
            this.roomNameTextBox = roomNameTextBox;
            this.joinRoomButton = joinRoomButton;
            this.disconnectButton = disconnectButton;
        }

        /// <summary>
        /// Null text becomes empty, and the text is mirrored into the automation name so screen
        /// readers hear "Server connection status: " plus the text rather than the bare word. Blank
        /// text leaves only the label.
        /// </summary>
        internal void SetConnectionStatus(string text)
        {
            if (connectionStatusText == null)
                return;

            connectionStatusText.Text = text ?? string.Empty;
            AutomationProperties.SetName(
                connectionStatusText,
                string.IsNullOrWhiteSpace(text)
                    ? "Server connection status"
                    : "Server connection status: " + text);
        }

        internal void PresentCurrentRoom(string roomName, bool connectionActive, bool privateRoom)
        {
            if (currentRoomDisplayText == null)
                return;

            string value = (roomName ?? string.Empty).Trim();
            // The room line is cleared and collapsed when there is no active connection or when
            // the trimmed name is blank, so a room name is not left showing after a disconnect.
            if (!connectionActive || string.IsNullOrWhiteSpace(value))
            {
                currentRoomDisplayText.Text = string.Empty;
                currentRoomDisplayText.ToolTip = string.Empty;
                currentRoomDisplayText.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Example: "  Lobby  " with an active connection and privateRoom false becomes "ROOM:
            // Lobby". That string is reused as the tooltip and the automation name.
            currentRoomDisplayText.Text = (privateRoom ? "PRIVATE ROOM: " : "ROOM: ") + value;
            currentRoomDisplayText.ToolTip = currentRoomDisplayText.Text;
            currentRoomDisplayText.Visibility = System.Windows.Visibility.Visible;
            AutomationProperties.SetName(currentRoomDisplayText, currentRoomDisplayText.Text);
        }

        internal void ConfigureJoinAction(string content, bool enabled, bool visible)
        {
            if (joinRoomButton == null)
                return;

            // A null label falls back to the default caption. Hit testing follows enabled only,
            // not visible.
            joinRoomButton.Content = content ?? "JOIN ROOM";
            joinRoomButton.IsEnabled = enabled;
            joinRoomButton.IsHitTestVisible = enabled;
            joinRoomButton.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        internal void ConfigureLeaveAction(string content, bool enabled, bool visible)
        {
            if (disconnectButton == null)
                return;

            disconnectButton.Content = content ?? "LEAVE ROOM";
            disconnectButton.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            disconnectButton.IsEnabled = enabled;
            // Hit testing, focus and tab stop need both visible and enabled, so a collapsed or
            // disabled leave button cannot be reached by mouse or keyboard.
            disconnectButton.IsHitTestVisible = visible && enabled;
            disconnectButton.Focusable = visible && enabled;
            disconnectButton.IsTabStop = visible && enabled;
            // The tooltip tests the caller's content before any default is applied. Enabled with
            // "CLOSE" in any letter case gives the close-window hint, and any other enabled label,
            // null included, gives the leave hint. Disabled gives the availability hint.
            disconnectButton.ToolTip = enabled
                ? (string.Equals(content, "CLOSE", StringComparison.OrdinalIgnoreCase)
                    ? "Close this private room window."
                    : "Leave the current room and return to Home.")
                : "Leave Room becomes available after you enter a room.";
        }

        internal void ConfigureRoomInput(string text, bool enabled, bool readOnly, string toolTip)
        {
            if (roomNameTextBox == null)
                return;

            // A null text leaves whatever is already in the box, so callers can change only the
            // flags and tooltip without overwriting typed input.
            if (text != null)
                roomNameTextBox.Text = text;

            roomNameTextBox.IsEnabled = enabled;
            roomNameTextBox.IsReadOnly = readOnly;
            roomNameTextBox.ToolTip = toolTip ?? string.Empty;
        }
    }
}
