/*
 * Downloads one file from a list of mirror URLs into a ".part" file next to the target, verifies
 * it, and then moves it into place. The public Download loops over attempts, picks a mirror
 * round-robin and waits one second before each retry. DownloadWithoutRetry handles one attempt: it
 * accepts an already-valid target, reuses a verified .part, clears old temp and setup files, and
 * appends to the .part from its current length. The private Download streams the HTTP body using a
 * Range request. A file counts as valid when the optional MD5 matches and, for .exe/.msi, the
 * digital signature check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Zennorio.Updater2
{
    public static class FileDownloader
    {
        /// <summary>
        /// Used both as the connect timeout and as the per-read ReadWriteTimeout of every request.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        // Total attempts = maxRetries (not "additional retries")
        private const int DefaultRetryCount = 3;
        /// <summary>
        /// A 32 KiB read chunk; each chunk is written and flushed to disk before progress is
        /// reported.
        /// </summary>
        private const int DownloadBufferSize = 32_768;

        /// <summary>
        /// The outcome of one attempt. Success, Cancelled and VerificationFailure end the retry
        /// loop; only Failure lets it go on.
        /// </summary>
        private enum DownloadResult
        {
            Success = 0,
            Failure,
            Cancelled,
            VerificationFailure
        }

        /// <summary>
        /// Passes CancellationToken.None, so the pause between attempts takes the Thread.Sleep
        /// branch.
        /// </summary>
        public static bool Download(
            string[] urls,
            string filePath,
            string md5 = null,
            IProgress<DownloadProgress> progress = null,
            int maxRetries = DefaultRetryCount)
        {
            return Download(
                urls,
                filePath,
                CancellationToken.None,
                md5,
                progress,
                maxRetries);
        }

        /// <summary>
        /// Returns true once a verified file is at filePath. Returns false on cancellation or
        /// verification failure, or when every attempt returned Failure without throwing. Throws
        /// AggregateException when at least one attempt threw and none succeeded. Example: with
        /// maxRetries 3 and urls [A, B], it tries A, then B, then A.
        /// </summary>
        public static bool Download(
            string[] urls,
            string filePath,
            CancellationToken token,
            string md5 = null,
            IProgress<DownloadProgress> progress = null,
            int maxRetries = DefaultRetryCount)
        {
            // maxRetries = total attempts; must be >= 1
            if (maxRetries < 1)
                throw new ArgumentOutOfRangeException(nameof(maxRetries), maxRetries, null);

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Invalid file path!");

            // Normalize output path so temp paths and comparisons are stable
            filePath = Path.GetFullPath(filePath);

            // Exceptions are collected per attempt, so one throwing mirror does not stop the
            // remaining attempts.
            var exceptions = new List<Exception>();

            for (var i = 0; i < maxRetries; i++)
            {
                try
                {
                    if (i > 0) // wait between attempts (not the first)
                    {
                        if (token.CanBeCanceled)
                        {
                            // WaitOne returns early when the token is cancelled, so cancelling
                            // during the one-second pause ends the loop without another attempt.
                            token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                            if (token.IsCancellationRequested)
                                return false;
                        }
                        else
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(1));
                        }
                    }

                    // urls.Length may be 1 => always uses that; otherwise round-robin
                    var url = urls[i % urls.Length];
                    var res = DownloadWithoutRetry(url, filePath, token, md5, progress);

                    switch (res)
                    {
                        case DownloadResult.Success:
                            return true;

                        case DownloadResult.Cancelled:
                        // A file that fails verification is not tried on other mirrors.
                        // DownloadWithoutRetry has already deleted the bad .part.
                        case DownloadResult.VerificationFailure:
                            return false;

                        // Failure means the body ended before the expected length. The .part
                        // stays, so the next attempt resumes from its length.
                        case DownloadResult.Failure:
                            // If user cancelled, stop retrying; otherwise retrying can still be helpful
                            if (token.IsCancellationRequested)
                                return false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            // Only attempts that threw add entries here. If every attempt returned Failure, the
            // list stays empty and the method falls through to false.
            if (exceptions.Count > 0)
            {
                throw new AggregateException(
                    $"Download failed after multiple retries! (num. retries: {maxRetries})",
                    exceptions.ToArray()
                );
            }

            return false;
        }

        /// <summary>
        /// An empty md5 skips the hash check; the signature check always runs, but it only rejects
        /// .exe and .msi files.
        /// </summary>
        private static bool IsDownloadedFileValid(string filePath, string md5)
            => File.Exists(filePath) && (string.IsNullOrEmpty(md5) || VerifyMD5(filePath, md5))
               && VerifyDigitalSignature(filePath);

        /// <summary>
        /// Does one attempt. It returns a DownloadResult for expected outcomes and lets exceptions
        /// (network, resume refusal, file move) reach the retry loop.
        /// </summary>
        private static DownloadResult DownloadWithoutRetry(
            string url,
            string filePath,
            CancellationToken token,
            string md5 = null,
            IProgress<DownloadProgress> progress = null)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("Invalid Updater download url!");

            // A target that is already valid is accepted with no network request. If cancellation
            // was requested, it still reports Cancelled.
            if (IsDownloadedFileValid(filePath, md5))
            {
                if (token.IsCancellationRequested)
                    return DownloadResult.Cancelled;

                return DownloadResult.Success;
            }

            // The partial data sits beside the target, so the final File.Move stays in the same
            // directory.
            var tempFilePath = filePath + ".part";

            // Without an md5, a .part is never treated as complete. It is resumed instead, with a
            // Range request starting at its end.
            if (!string.IsNullOrEmpty(md5) && IsDownloadedFileValid(tempFilePath, md5))
            {
                if (token.IsCancellationRequested)
                    return DownloadResult.Cancelled;
            }
            else
            {
                // The current .part length becomes the resume offset, sent as "Range:
                // bytes=offset-".
                long offset = File.Exists(tempFilePath) ? GetFileLength(tempFilePath) : 0;

                var targetDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                else
                {
                    // Deletes other .part files, and .exe files whose full path contains "setup",
                    // from the target folder. The current .part is skipped so its resume data
                    // survives. The ".exe" test is case-sensitive, while ".part" and "setup" are
                    // matched ignoring case.
                    foreach (var path in Directory.GetFiles(targetDir, "*", SearchOption.TopDirectoryOnly))
                    {
                        if (string.Equals(path, tempFilePath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Delete temp and old installer files only (NOT the current app!)
                        var isTemp = path.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
                        var isInstaller = path.EndsWith(".exe");

                        if (isTemp || (isInstaller && path.IndexOf("setup", StringComparison.OrdinalIgnoreCase) != -1))
                        {
                            TryDelete(path);
                        }
                    }
                }

                // Append mode writes after the existing bytes, matching offset. WriteThrough,
                // together with Flush(true) on each chunk, keeps the on-disk length in step with
                // the bytes received, which the next resume relies on.
                using (var fileStream = new FileStream(
                    path: tempFilePath,
                    mode: FileMode.Append,
                    access: FileAccess.Write,
                    share: FileShare.Read,
                    bufferSize: 4096,
                    options: FileOptions.WriteThrough))
                {
                    // On Failure or Cancelled the .part is left in place, so a later attempt
                    // resumes from it.
                    var res = Download(url, offset, fileStream, token, md5, progress);
                    if (res != DownloadResult.Success)
                        return res;
                }

                // Verification runs after the stream is closed. On failure the .part is deleted,
                // so the next download starts again from offset 0.
                if (!IsDownloadedFileValid(tempFilePath, md5))
                {
                    TryDelete(tempFilePath);
                    return DownloadResult.VerificationFailure;
                }
            }

            // The target reaching this point failed validation. It is removed because File.Move
            // throws if the destination exists; if TryDelete could not remove it, that exception
            // becomes an attempt failure.
            if (File.Exists(filePath))
            {
                TryDelete(filePath);
            }

            File.Move(tempFilePath, filePath);
            return DownloadResult.Success;
        }

        /// <summary>
        /// Best-effort delete. It clears ReadOnly first because File.Delete refuses read-only
        /// files, and it swallows every error.
        /// </summary>
        private static void TryDelete(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
            }
            catch
            {
                return;
            }

            try
            {
                var attrs = File.GetAttributes(filePath);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attrs & ~FileAttributes.ReadOnly);
                }
            }
            catch { }

            try { File.Delete(filePath); } catch { }
        }

        private static long GetFileLength(string filePath)
        {
            return new FileInfo(filePath).Length;
        }

        /// <summary>
        /// Streams the response body into fileStream. It returns Success when the length is unknown
        /// or the byte count matches the expected total.
        /// </summary>
        private static DownloadResult Download(string url, long offset, FileStream fileStream, CancellationToken token, string md5, IProgress<DownloadProgress> progress)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset), offset, null);

            if (token.IsCancellationRequested)
                return DownloadResult.Cancelled;

            // A default report signals that a request is starting, before any length is known.
            progress?.Report(default(DownloadProgress));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = (int)DefaultTimeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)DefaultTimeout.TotalMilliseconds;
            request.AllowAutoRedirect = true;

            if (offset != 0)
            {
                request.AddRange(offset);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (token.IsCancellationRequested)
                    return DownloadResult.Cancelled;

                // A resume is accepted only with 206 Partial Content and either "Accept-Ranges:
                // bytes" or a Content-Range header. Because && binds tighter than ||, this reads:
                // status is not 206, or both headers are missing. A 200 response would resend the
                // whole file, and appending it would corrupt the .part.
                if (offset != 0 && (response.StatusCode != HttpStatusCode.PartialContent ||
                    !string.Equals(response.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(response.Headers["Content-Range"])))
                {
                    throw new NotSupportedException("The server does not support resuming!");
                }

                // When resuming, ContentLength covers only the remaining bytes. Example: offset
                // 1000 with 4000 bytes remaining gives an expected total of 5000. The value is -1
                // when the server sends no length.
                var expectedFileLength = response.ContentLength < 0 ? -1 : offset + response.ContentLength;

                if (progress != null)
                {
                    progress.Report(new DownloadProgress(offset, expectedFileLength, 0, TimeSpan.Zero));
                }

                using (var responseStream = response.GetResponseStream())
                {
                    var buffer = new byte[DownloadBufferSize];
                    var p = new DownloadProgressManager(offset, expectedFileLength);

                    while (true)
                    {
                        if (token.IsCancellationRequested)
                            return DownloadResult.Cancelled;

                        var bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                            break;

                        fileStream.Write(buffer, 0, bytesRead);
                        fileStream.Flush(true);

                        var progressReport = p.OnProgress(bytesRead);
                        if (progress != null)
                        {
                            progress.Report(progressReport);
                        }
                    }

                    // If the stream ended short of the expected total, Failure lets the caller
                    // retry and resume. With an unknown length, any clean end of stream counts as
                    // success.
                    if (expectedFileLength < 0 || p.BytesDownloaded == expectedFileLength)
                    {
                        // 100% progress report
                        progress?.Report(new DownloadProgress(p.BytesDownloaded, p.BytesDownloaded, 0, TimeSpan.Zero));
                        return DownloadResult.Success;
                    }
                    else
                    {
                        return DownloadResult.Failure;
                    }
                }
            }
        }

        /// <summary>
        /// CalculateMD5 returns lowercase hex, so the comparison ignores case to accept uppercase
        /// hashes.
        /// </summary>
        private static bool VerifyMD5(string filePath, string md5)
        {
            if (string.IsNullOrEmpty(md5))
                throw new ArgumentException("Invalid parameter: md5");

            var s = LatestAppInstaller.CalculateMD5(filePath);
            return string.Equals(s, md5, StringComparison.OrdinalIgnoreCase);
        }

        private static bool VerifyDigitalSignature(string filePath)
        {
            // For a ".part" file the extension is taken from the name before ".part".
            // ChangeExtension(path, null) strips the last extension, so "setup.exe.part" is
            // checked as ".exe".
            var ext = Path.GetExtension(filePath.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(filePath, null) : filePath);
            // Files that are not .exe or .msi pass without a signature check.
            if (!string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ext, ".msi", StringComparison.OrdinalIgnoreCase))
                return true;

            return DigitalSignatureCheck.HasValidSignature(filePath);
        }
    }
}
