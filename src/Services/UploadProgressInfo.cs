/*
 * Carries cumulative upload bytes and the total, and derives a whole percentage from them.
 */
using System;

namespace ObneBex.Services
{
    internal sealed class UploadProgressInfo
    {
        public long BytesSent { get; set; }
        public long TotalBytes { get; set; }
        public int Percent
        {
            get
            {
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                // Integer division truncates and the result is clamped to 0-100; 81920 of 200000
                // bytes gives 40.
                long progress = (BytesSent * 100L) / TotalBytes;
                return (int)Math.Max(0, Math.Min(100, progress));
            }
        }
    }
}
