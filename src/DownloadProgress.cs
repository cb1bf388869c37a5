/*
 * An immutable snapshot of one progress report: bytes so far, the expected total, the average rate
 * and the estimated time left, as built by DownloadProgressManager.
 */
using System;

namespace Zennorio.Updater2
{
    public struct DownloadProgress
    {
        public DownloadProgress(long bytesDownloaded, long totalBytes, double bytesPerSecond, TimeSpan remainingTime)
        {
            this.BytesDownloaded = bytesDownloaded;
            this.TotalBytes = totalBytes;
            this.BytesPerSecond = bytesPerSecond;
            this.RemainingTime = remainingTime;
        }

        public long BytesDownloaded { get; }

        public long TotalBytes { get; }

        public double BytesPerSecond { get; }

        public TimeSpan RemainingTime { get; }
    }
}
