/*
 * Carries one video frame for a participant, holding the name, an optional WPF image, a UTC
 * capture time and a raw BGRA32 pixel buffer with its geometry. It sits beside a status object
 * whose ToString joins its fields into one readable line.
 */
using System;

namespace ObneBex
{
    public sealed class CameraConferenceVideoFrame
    {
        public CameraConferenceVideoFrame()
        {
            UserName = string.Empty;
            // Stamps the creation time so a frame has a timestamp even when the producer never
            // sets one.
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
            // Each pixel takes four bytes, so a 640x480 frame needs Stride of at least 2560 and a
            // buffer of at least 2560 * 480 = 1,228,800 bytes; padded strides above 2560 also
            // pass.
            get { return Width > 0 && Height > 0 && Stride >= Width * 4 && Bgra32 != null && Bgra32.Length >= Stride * Height; }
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
            // With IsAvailable false, the line starts "FOUNDATION ONLY - " and is followed by
            // engine, version and details.
            return (IsAvailable ? "READY" : "FOUNDATION ONLY") + " - " + EngineName + " " + Version + " - " + Details;
        }
    }
}
