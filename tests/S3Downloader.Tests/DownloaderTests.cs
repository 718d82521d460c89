/*
 * Tests a downloader against an HttpListener server on a loopback port. It serves a fixed body or
 * a 404, and each test downloads into a temporary file. xUnit builds a new instance for each test,
 * so the constructor starts a fresh server. Dispose stops that server and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace S3Downloader.Tests
{
    public class DownloaderTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;
        private readonly string file = Path.GetTempFileName();
        /// <summary>
        /// 200 * 1024 = 204,800 bytes; each byte is i * 7 truncated to a byte, so the content
        /// differs across offsets.
        /// </summary>
        private readonly byte[] body = Enumerable.Range(0, 200 * 1024).Select(i => (byte)(i * 7)).ToArray();

        public DownloaderTests()
        {
            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            baseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // Serve runs unawaited in the background until Dispose closes the listener.
            Task.Run(Serve);
        }

        // Serves the body at /file, without Content-Length at /chunked, and 404 elsewhere.
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    return;
                }

                using (var response = context.Response)
                {
                    var path = context.Request.Url.AbsolutePath;
                    if (path != "/file" && path != "/chunked")
                    {
                        response.StatusCode = 404;
                        // Continue still leaves the using block, so disposing the response sends
                        // the 404 with an empty body.
                        continue;
                    }

                    // Chunked encoding omits the Content-Length header, which the null-percentage
                    // test depends on.
                    response.SendChunked = path == "/chunked";
                    if (!response.SendChunked)
                        response.ContentLength64 = body.Length;

                    try
                    {
                        // A client that cancels closes the connection mid-write, so the write
                        // throws here.
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    catch (Exception)
                    {
                        // the client cancelled
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
            File.Delete(file);
        }

        [Fact]
        public async Task DownloadWritesTheFileAndReportsProgress()
        {
            var calls = new List<(long? total, long read, double? percentage)>();

            var result = await new Downloader().Download(baseUrl + "file", file, (total, read, percentage) =>
            {
                calls.Add((total, read, percentage));
                return false;
            });

            Assert.True(result);
            Assert.Equal(body, File.ReadAllBytes(file));
            Assert.True(calls.Count > 1);
            // The final report expects total and read both equal to 204,800 and a percentage of
            // 100.0.
            Assert.Equal((body.Length, (long)body.Length, 100.0), calls.Last());
        }

        [Fact]
        public async Task CallbackReturningTrueCancels()
        {
            // A callback that returns true is expected to stop the download with
            // OperationCanceledException.
            await Assert.ThrowsAsync<OperationCanceledException>(() =>
                new Downloader().Download(baseUrl + "file", file, (total, read, percentage) => true));
        }

        [Fact]
        public async Task NotFoundThrowsHttpRequestException()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                new Downloader().Download(baseUrl + "missing", file, (total, read, percentage) => false));
        }

        [Fact]
        public async Task NoContentLengthGivesNullPercentage()
        {
            var percentages = new List<double?>();

            await new Downloader().Download(baseUrl + "chunked", file, (total, read, percentage) =>
            {
                percentages.Add(percentage);
                return false;
            });

            Assert.NotEmpty(percentages);
            // Without a known total, every report is expected to carry a null percentage.
            Assert.All(percentages, p => Assert.Null(p));
        }
    }
}
