using System;

namespace ObneBex.Services.Camera.NextGen
{
    /// <summary>
    /// Describes one capture device; the id is never null and the name is never blank, so the
    /// device list can show and compare entries without null checks.
    /// </summary>
    public sealed class CameraConferenceDevice
    {
        public CameraConferenceDevice(string id, string name, bool isDefault)
        {
            Id = id ?? string.Empty;
            // A blank or whitespace name becomes "Unknown device"; any other name is trimmed.
            Name = string.IsNullOrWhiteSpace(name) ? "Unknown device" : name.Trim();
            IsDefault = isDefault;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool IsDefault { get; private set; }

        public override string ToString()
        {
            // The "(Default)" suffix is for display only; Name itself stays unchanged.
            return IsDefault ? Name + " (Default)" : Name;
        }
    }

    /// <summary>
    /// Mutable state of one participant. Clone copies every property, so a new property must be
    /// added there as well.
    /// </summary>
    public sealed class CameraConferenceParticipant
    {
        public CameraConferenceParticipant()
        {
            UserName = string.Empty;
            RoomName = string.Empty;
            CameraEnabled = false;
            MicrophoneEnabled = false;
            // A participant starts at full quality; nothing in this class limits the value to
            // 0–100.
            QualityPercent = 100;
        }

        public string UserName { get; set; }
        public string RoomName { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public bool ScreenShareEnabled { get; set; }
        public bool IsPinned { get; set; }
        public bool IsHostMuted { get; set; }
        public int QualityPercent { get; set; }

        public CameraConferenceParticipant Clone()
        {
            return new CameraConferenceParticipant
            {
                UserName = UserName,
                RoomName = RoomName,
                CameraEnabled = CameraEnabled,
                MicrophoneEnabled = MicrophoneEnabled,
                ScreenShareEnabled = ScreenShareEnabled,
                IsPinned = IsPinned,
                IsHostMuted = IsHostMuted,
                QualityPercent = QualityPercent
            };
        }

        public override string ToString()
        {
            string camera = CameraEnabled ? "CAM ON" : "CAM OFF";
            // A host mute overrides the participant's own microphone flag, so the text shows "MIC
            // OFF" even when MicrophoneEnabled is true.
            string microphone = MicrophoneEnabled && !IsHostMuted ? "MIC ON" : "MIC OFF";
            string screen = ScreenShareEnabled ? " / SCREEN" : string.Empty;
            string pin = IsPinned ? " / PINNED" : string.Empty;
            return UserName + "  |  " + camera + "  |  " + microphone + screen + pin;
        }
    }

}

namespace ObneBex
{
    /// <summary>
    /// One decoded frame; the timestamp is set when the object is built, not when the frame was
    /// captured, unless the caller sets it.
    /// </summary>
    public sealed class CameraConferenceVideoFrame
    {
        public CameraConferenceVideoFrame()
        {
            UserName = string.Empty;
            TimestampUtc = DateTime.UtcNow;
        }

        public string UserName { get; set; }
        public System.Windows.Media.Imaging.BitmapSource Image { get; set; }
        public DateTime TimestampUtc { get; set; }
        public bool IsLocal { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public byte[] Bgra32 { get; set; }

        /// <summary>
        /// True when the BGRA buffer holds every row of the stated size.
        /// </summary>
        public bool IsValid
        {
            get { return Width > 0 && Height > 0 && Stride >= Width * 4 && Bgra32 != null && Bgra32.Length >= Stride * Height; }
        }
    }
}

namespace ObneBex.Services.Camera.NextGen
{

    public sealed class CameraConferenceMediaState
    {
        public CameraConferenceMediaState()
        {
            ConnectionState = CameraConferenceConnectionState.Idle;
            RoomName = string.Empty;
            TargetUser = string.Empty;
            CallId = string.Empty;
            StatusText = "Idle";
            CameraEnabled = false;
            MicrophoneEnabled = false;
        }

        public CameraConferenceConnectionState ConnectionState { get; set; }
        public string RoomName { get; set; }
        public string TargetUser { get; set; }
        public string CallId { get; set; }
        public string StatusText { get; set; }
        public bool PreviewEnabled { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public bool ScreenShareEnabled { get; set; }
        public bool IsConnected { get; set; }

        /// <summary>
        /// MemberwiseClone is enough here because every field is a string, bool or enum value.
        /// </summary>
        public CameraConferenceMediaState Clone()
        {
            return (CameraConferenceMediaState)MemberwiseClone();
        }
    }

}

namespace ObneBex.Services.Camera
{
    public sealed class NativeWebRtcStatus
    {
        public NativeWebRtcStatus()
        {
            EngineName = "Conference foundation";
            Version = "Step 1";
            Details = "SIPSorcery transport will be connected in Step 2.";
        }

        public bool IsAvailable { get; set; }
        public string EngineName { get; set; }
        public string Version { get; set; }
        public string Details { get; set; }

        public override string ToString()
        {
            return (IsAvailable ? "READY" : "FOUNDATION ONLY") + " - " + EngineName + " " + Version + " - " + Details;
        }
    }
}

namespace ObneBex.Services.Camera.NextGen
{

    /// <summary>
    /// Every string field starts empty and never null, so a signal built without a payload still
    /// has a Payload to read.
    /// </summary>
    public sealed class CameraConferenceSignal
    {
        public CameraConferenceSignal()
        {
            CallId = string.Empty;
            FromUser = string.Empty;
            TargetUser = string.Empty;
            RoomName = string.Empty;
            Payload = string.Empty;
            CreatedUtc = DateTime.UtcNow;
        }

        public CameraConferenceSignalKind Kind { get; set; }
        public string CallId { get; set; }
        public string FromUser { get; set; }
        public string TargetUser { get; set; }
        public string RoomName { get; set; }
        public string Payload { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
