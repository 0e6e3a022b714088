using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace ObneBex
{
    /// <summary>
    /// The speaker device list the voice code reads as WaveOut.DeviceCount and
    /// WaveOut.GetCapabilities. NAudio 2.2.1 keeps its WaveOut class in NAudio.WinForms, which is
    /// not used here, so the same winmm calls are made directly. Device numbers are the ones
    /// WaveOutEvent.DeviceNumber takes.
    /// </summary>
    internal static class WaveOut
    {
        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr deviceId, out WaveOutCapabilities capabilities, int size);

        internal static int DeviceCount
        {
            get { return waveOutGetNumDevs(); }
        }

        internal static WaveOutCapabilities GetCapabilities(int deviceNumber)
        {
            WaveOutCapabilities capabilities;
            int result = waveOutGetDevCaps((IntPtr)deviceNumber, out capabilities, Marshal.SizeOf(typeof(WaveOutCapabilities)));
            if (result != 0)
                throw new InvalidOperationException("waveOutGetDevCaps failed with code " + result.ToString() + ".");

            return capabilities;
        }
    }
}
