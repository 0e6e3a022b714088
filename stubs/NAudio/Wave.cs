// Working replacement for the NAudio package's AudioFileReader and WaveOut device list, which the client uses
// beside NAudio.Core, NAudio.WinMM and NAudio.Wasapi. Only the members the client calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    /// <summary>
    /// Reads a sound file: WAV and AIFF directly, anything else (MP3 and the like) through Media Foundation.
    /// </summary>
    public class AudioFileReader : WaveStream
    {
        private readonly WaveStream reader;

        public AudioFileReader(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            if (extension == ".wav")
                reader = new WaveFileReader(fileName);
            else if (extension == ".aiff" || extension == ".aif")
                reader = new AiffFileReader(fileName);
            else
                reader = new MediaFoundationReader(fileName);
        }

        public override WaveFormat WaveFormat
        {
            get { return reader.WaveFormat; }
        }

        public override long Length
        {
            get { return reader.Length; }
        }

        public override long Position
        {
            get { return reader.Position; }
            set { reader.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return reader.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                reader.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The speaker device list of winmm; device numbers are the ones WaveOutEvent.DeviceNumber takes.
    /// </summary>
    public class WaveOut
    {
        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr deviceId, out WaveOutCapabilities capabilities, int size);

        public static int DeviceCount
        {
            get { return waveOutGetNumDevs(); }
        }

        public static WaveOutCapabilities GetCapabilities(int deviceNumber)
        {
            WaveOutCapabilities capabilities;
            int result = waveOutGetDevCaps((IntPtr)deviceNumber, out capabilities, Marshal.SizeOf(typeof(WaveOutCapabilities)));
            if (result != 0)
                throw new InvalidOperationException("waveOutGetDevCaps failed with code " + result.ToString() + ".");
            return capabilities;
        }
    }
}
