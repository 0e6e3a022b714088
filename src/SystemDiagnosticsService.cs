using System;
using System.Runtime.InteropServices;

namespace ObneBex
{
    /// <summary>
    /// One reading of machine load for the automatic Low-FX monitor.
    /// </summary>
    internal sealed class SystemResourceSnapshot
    {
        // Sustained load at or above these levels asks for Low FX.
        internal const double LowFxCpuPercent = 85.0;
        internal const double LowFxMemoryUsedPercent = 90.0;
        internal const long LowFxAvailableMemoryMb = 1024;

        internal SystemResourceSnapshot(double cpuPercent, double memoryUsedPercent, long availableMemoryMb)
        {
            CpuPercent = Math.Max(0.0, Math.Min(100.0, cpuPercent));
            MemoryUsedPercent = Math.Max(0.0, Math.Min(100.0, memoryUsedPercent));
            AvailableMemoryMb = Math.Max(0L, availableMemoryMb);
        }

        internal double CpuPercent { get; }

        internal double MemoryUsedPercent { get; }

        /// <summary>
        /// Zero when the memory figures could not be read.
        /// </summary>
        internal long AvailableMemoryMb { get; }

        internal bool MemoryKnown { get { return AvailableMemoryMb > 0 || MemoryUsedPercent > 0.0; } }

        internal bool ShouldUseLowFx
        {
            get
            {
                return CpuPercent >= LowFxCpuPercent
                    || MemoryUsedPercent >= LowFxMemoryUsedPercent
                    || (MemoryKnown && AvailableMemoryMb <= LowFxAvailableMemoryMb);
            }
        }

        internal string Summary
        {
            get
            {
                return "CPU " + CpuPercent.ToString("0") + "%, memory " + MemoryUsedPercent.ToString("0") + "% used, " + AvailableMemoryMb + " MB available.";
            }
        }
    }

    /// <summary>
    /// Reads system CPU and memory load. CPU load is measured between two readings, so the first
    /// snapshot reports 0 % CPU.
    /// </summary>
    internal sealed class SystemDiagnosticsService : IDisposable
    {
        private readonly object sync = new object();
        private ulong lastIdleTime;
        private ulong lastTotalTime;
        private bool hasCpuBaseline;
        private bool disposed;

        internal SystemResourceSnapshot ReadSnapshot()
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(SystemDiagnosticsService));

                double cpuPercent = ReadCpuPercent();
                double memoryUsedPercent = 0.0;
                long availableMemoryMb = 0;
                ReadMemory(out memoryUsedPercent, out availableMemoryMb);
                return new SystemResourceSnapshot(cpuPercent, memoryUsedPercent, availableMemoryMb);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
            }
        }

        private double ReadCpuPercent()
        {
            try
            {
                long idle, kernel, user;
                if (!GetSystemTimes(out idle, out kernel, out user))
                    return 0.0;

                // Kernel time includes idle time.
                ulong idleTime = (ulong)idle;
                ulong totalTime = (ulong)kernel + (ulong)user;
                double percent = 0.0;
                if (hasCpuBaseline && totalTime > lastTotalTime)
                {
                    ulong totalDelta = totalTime - lastTotalTime;
                    ulong idleDelta = idleTime >= lastIdleTime ? idleTime - lastIdleTime : 0;
                    percent = 100.0 * (1.0 - Math.Min(1.0, (double)idleDelta / totalDelta));
                }

                lastIdleTime = idleTime;
                lastTotalTime = totalTime;
                hasCpuBaseline = true;
                return percent;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return 0.0;
            }
        }

        private static void ReadMemory(out double memoryUsedPercent, out long availableMemoryMb)
        {
            memoryUsedPercent = 0.0;
            availableMemoryMb = 0;
            try
            {
                MEMORYSTATUSEX status = new MEMORYSTATUSEX();
                status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (!GlobalMemoryStatusEx(ref status))
                    return;

                memoryUsedPercent = status.dwMemoryLoad;
                availableMemoryMb = (long)(status.ullAvailPhys / (1024UL * 1024UL));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);
    }
}
