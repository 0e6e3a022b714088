/*
 * Plain data carriers for the camera conference: device entries, participant roster rows,
 * audio-level event arguments and the state snapshot the media service sends with each
 * StateChanged event. Only the display strings and the audio-level constructor hold any logic.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorcery.Media;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;

using SysColor = System.Drawing.Color;
using SysImage = System.Drawing.Image;
using System.Drawing;
namespace ObneBex.Services.Camera
{
    public sealed class CameraConferenceDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Blank or whitespace names show as a fixed placeholder, so the display text is never
        /// empty.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name) ? "Unknown Device" : Name;
        }
    }

    public sealed class CameraConferenceParticipant
    {
        public string UserName { get; set; }
        public string RoomName { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public bool ScreenShareEnabled { get; set; }
        public bool IsPinned { get; set; }
        public bool IsHostMuted { get; set; }
        public int QualityPercent { get; set; }

        /// <summary>
        /// Builds one roster line; for example user Ann with camera on, mic off, pinned and quality
        /// 80 gives 'Ann  [CAM / MUTED]  Q:80%' followed by the pin mark. The share, pin and
        /// host-mute parts appear only when their flags are set.
        /// </summary>
        public override string ToString()
        {
            string camera = CameraEnabled ? "CAM" : "NO CAM";
            string mic = MicrophoneEnabled ? "MIC" : "MUTED";
            string share = ScreenShareEnabled ? " SHARE" : string.Empty;
            string pin = IsPinned ? " 📌" : string.Empty;
            string hostMute = IsHostMuted ? " 🔇" : string.Empty;
            return UserName + "  [" + camera + " / " + mic + share + "]  Q:" + QualityPercent + "%" + pin + hostMute;
        }
    }

    public sealed class CameraConferenceAudioLevelEventArgs : EventArgs
    {
        public string UserName { get; private set; }
        public int LevelPercent { get; private set; }
        public bool IsLocal { get; private set; }

        public CameraConferenceAudioLevelEventArgs(string userName, int levelPercent, bool isLocal)
        {
            // Blank names become an empty string and others are trimmed; the level is clamped to
            // 0..100, so 130 is stored as 100 and -5 as 0.
            UserName = string.IsNullOrWhiteSpace(userName) ? string.Empty : userName.Trim();
            LevelPercent = Math.Max(0, Math.Min(100, levelPercent));
            IsLocal = isLocal;
        }
    }

    public sealed class CameraConferenceMediaState
    {
        public bool PreviewRunning { get; set; }
        public bool Joined { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public bool ScreenShareEnabled { get; set; }
        public string RoomName { get; set; }
        public string TargetUser { get; set; }
        public string StatusText { get; set; }
    }
}
