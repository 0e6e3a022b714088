/*
 * Holds the joined room's name, privacy and lock flags, capacity and user list, and copies them
 * into read-only snapshots. A capacity of zero or less means unknown, and IsFull is true only when
 * the capacity is known and the user count has reached it.
 */
using System;
using System.Collections.Generic;

namespace ObneBex.Services.Rooms
{
    /// <summary>
    /// Single authority record for the room the client has joined or is currently creating.
    /// </summary>
    internal sealed class RoomMembershipState
    {
        /// <summary>
        /// Handed out directly by Users, so callers edit it in place; CreateSnapshot copies it.
        /// </summary>
        private readonly List<string> users = new List<string>();
        private string roomName = string.Empty;

        internal string RoomName
        {
            get { return roomName; }
            set { roomName = (value ?? string.Empty).Trim(); }
        }
        internal bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }
        internal bool IsPrivate
        {
            get { return isPrivate; }
            set { isPrivate = value; }
        }

        private bool isPrivate;
        private bool isLocked;
        internal int CapacityLimit
        {
            get { return capacityLimit; }
            set
            {
                // Negative values clamp to 0, and 0 marks capacity unknown, so setting 0 clears a
                // limit. For example, 5 gives limit 5 and known, while -3 gives 0 and unknown.
                capacityLimit = value < 0 ? 0 : value;
                capacityKnown = capacityLimit > 0;
            }
        }
        private int capacityLimit;
        internal bool CapacityKnown
        {
            get { return capacityKnown; }
        }
        private bool capacityKnown;
        internal bool IsFull
        {
            // With limit 3, three users make the room full; an unknown capacity is never full.
            get { return capacityKnown && users.Count >= capacityLimit; }
        }
        internal void ClearCapacity()
        {
            capacityLimit = 0;
            capacityKnown = false;
        }
        internal List<string> Users { get { return users; } }
        internal int ParticipantCount { get { return users.Count; } }

        internal RoomMembershipSnapshot CreateSnapshot()
        {
            // Users are copied into an array, so later joins or leaves do not change the snapshot.
            return new RoomMembershipSnapshot(RoomName, IsPrivate, IsLocked, capacityKnown, capacityLimit, users.ToArray());
        }

        /// <summary>
        /// Clears capacity through the fields, with the same result as ClearCapacity.
        /// </summary>
        internal void Reset()
        {
            RoomName = string.Empty;
            IsPrivate = false;
            IsLocked = false;
            capacityLimit = 0;
            capacityKnown = false;
            users.Clear();
        }
    }

    /// <summary>
    /// Immutable room-management snapshot. An unknown capacity is kept apart from a zero limit.
    /// </summary>
    internal sealed class RoomMembershipSnapshot
    {
        /// <summary>
        /// A null name becomes empty and a null array becomes an empty one, so ParticipantCount
        /// always works; negative limits clamp to 0.
        /// </summary>
        internal RoomMembershipSnapshot(string roomName, bool isPrivate, bool isLocked, bool capacityKnown, int capacityLimit, string[] users)
        {
            RoomName = roomName ?? string.Empty;
            IsPrivate = isPrivate;
            IsLocked = isLocked;
            CapacityKnown = capacityKnown;
            CapacityLimit = capacityLimit < 0 ? 0 : capacityLimit;
            Users = users ?? new string[0];
        }

        internal string RoomName { get; private set; }
        internal bool IsPrivate { get; private set; }
        internal bool IsLocked { get; private set; }
        internal bool CapacityKnown { get; private set; }
        internal int CapacityLimit { get; private set; }
        internal bool IsFull { get { return CapacityKnown && ParticipantCount >= CapacityLimit; } }
        internal string[] Users { get; private set; }
        internal int ParticipantCount { get { return Users.Length; } }
    }
}
