/*
 * Test helpers. One is a local HTTP file server whose background loop answers one request at a
 * time, records each request, and can be told to delay, to ignore Range or to reply chunked.
 * Another is an IUpdaterIntegration that records log messages, and the last is an IProgress that
 * records reports as they arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// LatestAppInstaller waits 2 s for update.json from a thread-pool task: tests in parallel starve the pool.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zennorio.Updater2.Tests
{
    // Serves a temporary folder over HTTP on 127.0.0.1, advertising and (unless told not to) honouring "Range: bytes=N-".
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            Directory.CreateDirectory(this.Folder);
            // The port is free when chosen but not reserved until the listener starts.
            this.Url = $"http://127.0.0.1:{FreePort()}/";
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            // The serving loop runs for the server's life and ends once Dispose closes the
            // listener.
            Task.Run(this.Serve);
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public string Url { get; }

        // Each request's path and query, then its Range header if any.
        public List<string> Requests { get; } = new List<string>();

        public TimeSpan Delay { get; set; }

        public bool IgnoresRange { get; set; }

        public bool Chunked { get; set; }

        /// <summary>
        /// Port 0 lets the OS pick a free port; the socket is stopped before the port is returned.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public string Add(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(this.Folder, name), content);
            // The returned URL serves the file just written.
            return this.Url + name;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    context = await this.listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                // The delay comes before each response, so with one request handled at a time,
                // concurrent requests are answered Delay apart.
                await Task.Delay(this.Delay);
                using (var response = context.Response)
                {
                    var range = context.Request.Headers["Range"];
                    // The list is written by the serving task while tests read it on their own
                    // thread.
                    lock (this.Requests)
                    {
                        // For example, "/installer.bin bytes=50000-".
                        this.Requests.Add(context.Request.Url.PathAndQuery + (range == null ? string.Empty : " " + range));
                    }

                    var path = Path.Combine(this.Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        // continue still leaves the using block, so the 404 response is closed
                        // before the next request.
                        continue;
                    }

                    var bytes = File.ReadAllBytes(path);
                    var offset = 0;
                    response.AddHeader("Accept-Ranges", "bytes");
                    if (range != null && !this.IgnoresRange)
                    {
                        // Only the open-ended form is understood: "bytes=50000-" gives 50000.
                        offset = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                        response.StatusCode = 206;
                        // For 100000 bytes from 50000 this gives "bytes 50000-99999/100000".
                        response.AddHeader("Content-Range", $"bytes {offset}-{bytes.Length - 1}/{bytes.Length}");
                    }

                    // A chunked reply carries no Content-Length, so the client cannot know the
                    // total in advance.
                    response.SendChunked = this.Chunked;
                    if (!this.Chunked)
                    {
                        // The length is what remains after the offset, for example 50000.
                        response.ContentLength64 = bytes.Length - offset;
                    }

                    response.OutputStream.Write(bytes, offset, bytes.Length - offset);
                }
            }
        }

        public void Dispose()
        {
            // The listener closes first, so the loop stops before the folder is deleted.
            this.listener.Close();
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// Records log calls as text so tests can count warnings and errors.
    /// </summary>
    internal class TestIntegration : IUpdaterIntegration
    {
        public string CurrentLanguage { get; set; } = "en";

        public List<string> Warnings { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();

        public void LogWarning(string message, Exception ex) => this.Warnings.Add($"{message} {ex}");

        public void LogError(string message, Exception ex) => this.Errors.Add($"{message} {ex}");
    }

    /// <summary>
    /// Report adds to the list at once on the calling thread, unlike Progress&lt;T&gt;, which posts
    /// to a captured context; so the list is complete when Download returns.
    /// </summary>
    internal class SyncProgress : List<DownloadProgress>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => this.Add(value);
    }
}
