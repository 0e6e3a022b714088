/*
 * Holds per-conference UI state: the participant row strings, the local tile, remote tiles keyed
 * by case-insensitive user name, and the host, pinned and active-speaker names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceParticipantStore
    {
        internal CameraConferenceParticipantStore()
        {
            Rows = new ObservableCollection<string>();
            RemoteTiles = new Dictionary<string, CameraConferenceVideoTile>(StringComparer.OrdinalIgnoreCase);
        }

        internal ObservableCollection<string> Rows { get; }

        internal Dictionary<string, CameraConferenceVideoTile> RemoteTiles { get; }

        internal string HostUser { get; set; }

        internal string PinnedUser { get; set; }

        internal string ActiveSpeaker { get; set; }

        internal CameraConferenceVideoTile LocalTile { get; set; }

        /// <summary>
        /// Names become empty strings and all tile references are dropped; tiles are not detached
        /// from any panel here.
        /// </summary>
        internal void Reset()
        {
            HostUser = string.Empty;
            PinnedUser = string.Empty;
            ActiveSpeaker = string.Empty;
            LocalTile = null;
            RemoteTiles.Clear();
            Rows.Clear();
        }

        internal bool RemoveRemoteTile(string userName, out CameraConferenceVideoTile tile)
        {
            tile = null;
            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }

            // Blank or unknown names return false. A key stored with a null value still returns
            // true, with tile set to null.
            if (!RemoteTiles.TryGetValue(userName, out tile))
            {
                return false;
            }

            return RemoteTiles.Remove(userName);
        }
    }
}
