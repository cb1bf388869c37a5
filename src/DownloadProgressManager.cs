/*
 * Adds up the bytes read and turns them into DownloadProgress snapshots. When resuming, offset is
 * the length already on disk; it counts in BytesDownloaded but not in the rate.
 */
using System;
using System.Diagnostics;

namespace Zennorio.Updater2
{
    internal class DownloadProgressManager
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly long offset;
        private readonly long expectedFileLength;

        public DownloadProgressManager(long offset, long expectedFileLength)
        {
            this.offset = offset;
            this.expectedFileLength = expectedFileLength;
            this.BytesDownloaded = offset;
        }

        public long BytesDownloaded { get; private set; }

        public DownloadProgress OnProgress(long bytesRead)
        {
            this.BytesDownloaded += bytesRead;

            var seconds = this.stopwatch.Elapsed.TotalSeconds;
            // The rate covers only this session's bytes since construction; resuming at 50000 and
            // reaching 60000 after 2 s gives 5000 B/s.
            var bytesPerSecond = seconds > 0 ? (this.BytesDownloaded - this.offset) / seconds : 0;
            // A negative expected length means the total is unknown, so the remaining time is
            // zero; with 100000 expected, (100000 − 60000) / 5000 gives 8 s.
            var remainingTime = bytesPerSecond > 0 && this.expectedFileLength >= 0
                ? TimeSpan.FromSeconds((this.expectedFileLength - this.BytesDownloaded) / bytesPerSecond)
                : TimeSpan.Zero;

            return new DownloadProgress(this.BytesDownloaded, this.expectedFileLength, bytesPerSecond, remainingTime);
        }
    }
}
