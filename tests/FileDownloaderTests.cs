/*
 * xUnit tests for FileDownloader.Download run against a local TestServer. They cover mirror
 * fallback, cleanup of old files, MD5 failure, resuming with Range, responses without a length,
 * cancellation, aggregated exceptions and the signature check on .exe downloads. Each test gets
 * its own server and temporary folder, and Dispose deletes both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Zennorio.Updater2.Tests
{
    public class FileDownloaderTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// The 100000 bytes follow the pattern i*7 mod 256, so appending at a wrong offset would
        /// change the content.
        /// </summary>
        private readonly byte[] content = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray();
        private readonly string url;
        private readonly string md5;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string target;

        public FileDownloaderTests()
        {
            this.url = this.server.Add("installer.bin", this.content);
            // The expected MD5 is computed from the very file being served.
            this.md5 = LatestAppInstaller.CalculateMD5(Path.Combine(this.server.Folder, "installer.bin"));
            Directory.CreateDirectory(this.folder);
            this.target = Path.Combine(this.folder, "installer.bin");
        }

        public void Dispose()
        {
            this.server.Dispose();
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// FreePort closes its socket before returning, so nothing listens on that port and a
        /// connection there is refused.
        /// </summary>
        private static string RefusingUrl() => $"http://127.0.0.1:{TestServer.FreePort()}/installer.bin";

        [Fact]
        public void DownloadsFromTheNextMirrorAndRemovesOldFiles()
        {
            // These files sit in the target folder before the download; the assertion below
            // expects only app.exe to survive beside the new file.
            foreach (var name in new[] { "old.part", "app-setup.exe", "app.exe" })
            {
                File.WriteAllText(Path.Combine(this.folder, name), "old");
            }

            var progress = new SyncProgress();

            // The first mirror refuses the connection, so the download has to come from the
            // second.
            Assert.True(FileDownloader.Download(new[] { RefusingUrl(), this.url }, this.target, this.md5, progress));
            Assert.Equal(this.content, File.ReadAllBytes(this.target));
            // The last report must show the full length, both downloaded and total.
            Assert.Equal(this.content.Length, progress.Last().BytesDownloaded);
            Assert.Equal(this.content.Length, progress.Last().TotalBytes);
            Assert.Equal(new[] { "app.exe", "installer.bin" }, Directory.GetFiles(this.folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void WrongMD5LeavesNothing()
        {
            // A wrong MD5 gives false and must leave neither the target nor its .part file.
            Assert.False(FileDownloader.Download(new[] { this.url }, this.target, "00000000000000000000000000000000"));
            Assert.False(File.Exists(this.target));
            Assert.False(File.Exists(this.target + ".part"));
        }

        [Fact]
        public void PartFileIsResumedWithARangeRequest()
        {
            // The resume is run both with and without an MD5 check.
            foreach (var md5 in new[] { this.md5, null })
            {
                File.Delete(this.target);
                // Half the content is left as a .part file, so the download should resume at byte
                // 50000.
                File.WriteAllBytes(this.target + ".part", this.content.Take(50_000).ToArray());

                Assert.True(FileDownloader.Download(new[] { this.url }, this.target, md5, maxRetries: 1));
                Assert.Equal(this.content, File.ReadAllBytes(this.target));
            }

            // Both requests asked only for the rest of the file, from the length of the part.
            Assert.Equal(new[] { "/installer.bin bytes=50000-", "/installer.bin bytes=50000-" }, this.server.Requests);

            // A whole file sent back is not appended to the part.
            File.Delete(this.target);
            File.WriteAllBytes(this.target + ".part", this.content.Take(50_000).ToArray());
            // The server now answers with the whole file; the test expects a NotSupportedException
            // inside an AggregateException and no target file.
            this.server.IgnoresRange = true;

            Assert.IsType<NotSupportedException>(Assert.Throws<AggregateException>(() => FileDownloader.Download(new[] { this.url }, this.target, maxRetries: 1)).InnerException);
            Assert.False(File.Exists(this.target));
        }

        [Fact]
        public void ResponseWithoutLengthIsCompleteWhenItEnds()
        {
            // A chunked reply has no Content-Length; the final TotalBytes must still equal the
            // real length.
            this.server.Chunked = true;
            var progress = new SyncProgress();

            Assert.True(FileDownloader.Download(new[] { this.url }, this.target, this.md5, progress, maxRetries: 1));
            Assert.Equal(this.content.Length, progress.Last().TotalBytes);
        }

        [Fact]
        public void CancelledTokenGivesFalse()
        {
            // A token that is already cancelled gives false rather than an exception.
            Assert.False(FileDownloader.Download(new[] { this.url }, this.target, new CancellationToken(true), this.md5));
        }

        [Fact]
        public void EveryAttemptThrowingGivesAggregateException()
        {
            var ex = Assert.Throws<AggregateException>(() => FileDownloader.Download(new[] { RefusingUrl() }, this.target, this.md5, maxRetries: 2));
            // One mirror and two retries give one inner exception per attempt.
            Assert.Equal(2, ex.InnerExceptions.Count);
        }

        [Fact]
        public void ExeMustCarryATrustedSignature()
        {
            // The test assembly is an unsigned PE, so downloading it as an .exe must give false.
            File.Copy(typeof(FileDownloaderTests).Assembly.Location, Path.Combine(this.server.Folder, "tool.exe"));

            Assert.False(FileDownloader.Download(new[] { this.server.Url + "tool.exe" }, Path.Combine(this.folder, "tool.exe")));

            // These commands need openssl and osslsigncode on the PATH; they run in the server
            // folder and create a one-day self-signed code-signing certificate and a signed copy.
            this.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=Zennorio.Updater2.Tests -addext extendedKeyUsage=codeSigning -keyout key.pem -out cert.pem");
            this.Run("osslsigncode", "sign -certs cert.pem -key key.pem -in tool.exe -out signed.exe");
            var certificate = new X509Certificate2(Path.Combine(this.server.Folder, "cert.pem"));

            // Trusting the certificate in CurrentUser Root lets the chain build; the finally block
            // removes it again.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                try
                {
                    Assert.True(FileDownloader.Download(new[] { this.server.Url + "signed.exe" }, Path.Combine(this.folder, "signed.exe")));

                    var tampered = File.ReadAllBytes(Path.Combine(this.server.Folder, "signed.exe"));
                    // Byte 0x50 lies before the checksum field, so the first hashed span covers it
                    // and the digest no longer matches.
                    tampered[0x50] ^= 0xFF;
                    File.WriteAllBytes(Path.Combine(this.server.Folder, "tampered.exe"), tampered);
                    Assert.False(FileDownloader.Download(new[] { this.server.Url + "tampered.exe" }, Path.Combine(this.folder, "tampered.exe")));
                }
                finally
                {
                    store.Remove(certificate);
                }
            }
        }

        private void Run(string fileName, string arguments)
        {
            // The tool runs in the server folder, and the test fails on a nonzero exit code.
            var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = this.server.Folder, UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
