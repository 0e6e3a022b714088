/*
 * Keeps per-window room state and turns user input and pipe-delimited server lines into invite
 * commands, invites and private-window settings. RoomWorkflowCoordinator wraps one
 * RoomWorkflowState given at construction and exposes it through State. Of the coordinator's
 * methods, only ConfigurePrivateWindow writes to that state. Every text input is trimmed first,
 * with null treated as empty. Methods report failure through a bool and out values rather than by
 * throwing.
 */
using System;
using System.Text.RegularExpressions;

namespace ObneBex.Services.Rooms
{
    internal sealed class RoomWorkflowState
    {
        internal bool PrivateRoomEnabled { get; set; }
        internal string PrivateRoomPassword { get; set; } = string.Empty;
        internal bool IsPrivateRoomWindowInstance { get; set; }
        internal bool FightRoomDisclaimerAcceptedThisSession { get; set; }

        /// <summary>
        /// Sets the window flag and enables the private room in one step. A null password is stored
        /// as empty.
        /// </summary>
        internal void ConfigurePrivateWindow(string password)
        {
            IsPrivateRoomWindowInstance = true;
            PrivateRoomEnabled = true;
            PrivateRoomPassword = password ?? string.Empty;
        }

        /// <summary>
        /// Clears only the disclaimer acceptance. The private-room flags and password are left
        /// unchanged across a disconnect.
        /// </summary>
        internal void ResetForDisconnect()
        {
            FightRoomDisclaimerAcceptedThisSession = false;
        }
    }

    internal sealed class RoomInvite
    {
        internal string FromUser { get; set; } = string.Empty;
        internal string RoomName { get; set; } = string.Empty;
        internal string Password { get; set; } = string.Empty;
        internal bool IsPrivate { get; set; }
    }

    internal sealed class PrivateRoomWindowConfiguration
    {
        internal string Username { get; set; } = string.Empty;
        internal string RoomName { get; set; } = string.Empty;
        internal string Password { get; set; } = string.Empty;
    }

    internal sealed class RoomWorkflowCoordinator
    {
        private readonly RoomWorkflowState state;

        internal RoomWorkflowCoordinator(RoomWorkflowState state)
        {
            this.state = state ?? throw new ArgumentNullException(nameof(state));
        }

        internal RoomWorkflowState State => state;

        /// <summary>
        /// Stores the trimmed password on the shared state and returns all three trimmed values. A
        /// blank room name is built from the username: " Ann " with "" gives "Ann Private Room",
        /// while a blank username too gives " Private Room" with a leading space.
        /// </summary>
        internal PrivateRoomWindowConfiguration ConfigurePrivateWindow(
            string username,
            string roomName,
            string password)
        {
            string normalizedUsername = Normalize(username);
            string normalizedRoomName = Normalize(roomName);
            string normalizedPassword = Normalize(password);

            if (string.IsNullOrWhiteSpace(normalizedRoomName))
            {
                normalizedRoomName = normalizedUsername + " Private Room";
            }

            state.ConfigurePrivateWindow(normalizedPassword);
            return new PrivateRoomWindowConfiguration
            {
                Username = normalizedUsername,
                RoomName = normalizedRoomName,
                Password = normalizedPassword
            };
        }

        /// <summary>
        /// Accepts the words Fight and Room in any case, with any whitespace run between the parts,
        /// then one or two digits in the range 1 to 17. For example, " fight  room 07 " parses 7
        /// and passes; "Fight Room 18" matches the pattern but fails the range check; "Fight Room
        /// 100" fails the pattern.
        /// </summary>
        internal bool IsFightRoomName(string value)
        {
            string normalized = Normalize(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            Match match = Regex.Match(
                normalized,
                @"^Fight\s+Room\s+(\d{1,2})$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success &&
                   int.TryParse(match.Groups[1].Value, out int number) &&
                   number >= 1 &&
                   number <= 17;
        }

        /// <summary>
        /// The username is checked before the connection, so a blank name reports the username
        /// error even when disconnected. For example, " Bob " gives "INVITE|Bob", and on failure
        /// the command stays empty.
        /// </summary>
        internal bool TryBuildInviteCommand(
            string targetUsername,
            bool connected,
            out string command,
            out string error)
        {
            command = string.Empty;
            error = string.Empty;

            string normalized = Normalize(targetUsername);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                error = "Enter a username to invite.";
                return false;
            }

            if (!connected)
            {
                error = "You are not connected.";
                return false;
            }

            command = "INVITE|" + normalized;
            return true;
        }

        /// <summary>
        /// Reads a line shaped like tag|sender|room with an optional |password, and the tag is not
        /// inspected. Splitting into at most four parts keeps later pipes in the password, so
        /// "X|Ann|Den|a|b" gives the password "a|b".
        /// </summary>
        internal bool TryParsePrivateInvite(string line, out RoomInvite invite)
        {
            invite = null;
            string[] parts = (line ?? string.Empty).Split(new[] { '|' }, 4);
            if (parts.Length < 3)
            {
                return false;
            }

            string fromUser = Normalize(parts[1]);
            string roomName = Normalize(parts[2]);
            if (string.IsNullOrWhiteSpace(fromUser) || string.IsNullOrWhiteSpace(roomName))
            {
                return false;
            }

            invite = new RoomInvite
            {
                FromUser = fromUser,
                RoomName = roomName,
                Password = parts.Length >= 4 ? Normalize(parts[3]) : string.Empty,
                IsPrivate = true
            };
            return true;
        }

        /// <summary>
        /// Splits into at most three parts, so everything after the second pipe becomes the room
        /// name: "X|Ann|Den|pw" gives the room "Den|pw". Password stays empty.
        /// </summary>
        internal bool TryParsePublicInvite(string line, out RoomInvite invite)
        {
            invite = null;
            string[] parts = (line ?? string.Empty).Split(new[] { '|' }, 3);
            if (parts.Length < 3)
            {
                return false;
            }

            string fromUser = Normalize(parts[1]);
            string roomName = Normalize(parts[2]);
            if (string.IsNullOrWhiteSpace(fromUser) || string.IsNullOrWhiteSpace(roomName))
            {
                return false;
            }

            invite = new RoomInvite
            {
                FromUser = fromUser,
                RoomName = roomName,
                IsPrivate = false
            };
            return true;
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }
    }
}
