/*
 * Streams an HTTP GET response body to a file and reports progress through a caller-supplied
 * callback, which can also cancel the download. Download reads only the response headers first,
 * then copies the body chunk by chunk from the network stream into an asynchronous FileStream. For
 * each report, calculatePercentage turns the running byte count into a percentage. When the
 * callback returns true, Download throws OperationCanceledException.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;

namespace S3Downloader
{
    public class Downloader
    {
        /// <summary>
        /// Returns null when the server sent no Content-Length, so callers can tell an unknown size
        /// apart from zero progress. Otherwise it returns bytes read divided by the total, times
        /// 100, rounded to two places; for example, 1 of 3 bytes gives 33.33.
        /// </summary>
        private double? calculatePercentage(long? totalDownloadSize, long totalBytesRead)
        {
            if (totalDownloadSize == null)
            {
                return null;
            }

            return Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);
        }

        /// <param name="downloadUrl"></param>
        /// <param name="destinationFilePath"></param>
        /// <param name="progressChanged">
        /// Takes paramenters (total bytes to download, bytes received till now, percentage done).
        /// Should Cancel boolean. if true the download will be cancelled
        /// </param>
        public async Task<bool> Download(string downloadUrl,string destinationFilePath, Func<long?, long, double?, bool> progressChanged)
        {
            using (var httpClient = new HttpClient() { Timeout = TimeSpan.FromDays(1) })
            {
                // ResponseHeadersRead lets the call return as soon as the headers arrive, so the
                // body is not buffered in memory before it is written to disk.
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws HttpRequestException here, before the
                    // destination file is created.
                    response.EnsureSuccessStatusCode();
                    // This is null when the response has no Content-Length header, and it is
                    // passed unchanged to every callback.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        long totalBytesRead = 0;
                        long readCount = 0;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;

                        using (var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            do
                            {
                                // Each read asks for at most 1024 bytes, and a result of 0 means
                                // the stream has ended.
                                var bytesRead = await contentStream.ReadAsync(buffer, 0, 1024);

                                if (bytesRead == 0)
                                {
                                    isMoreToRead = false;

                                    // A final callback at end of stream reports the last count
                                    // even when the chunk count is not a multiple of 100; when the
                                    // length is known and fully received, it reports 100.
                                    if (progressChanged(totalBytes, totalBytesRead, calculatePercentage(totalBytes, totalBytesRead)))
                                        throw new OperationCanceledException();

                                    continue;
                                }

                                await fileStream.WriteAsync(buffer, 0, bytesRead);

                                totalBytesRead += bytesRead;
                                readCount += 1;

                                // Progress is reported only on every 100th chunk to limit callback
                                // traffic. Since each chunk is at most 1024 bytes, at most 102400
                                // bytes pass between reports.
                                if (readCount % 100 == 0 &&
                                    progressChanged(totalBytes, totalBytesRead, calculatePercentage(totalBytes, totalBytesRead)))
                                    throw new OperationCanceledException();
                            }
                            while (isMoreToRead);
                        }
                        
                        return true;  // must be inside using (var contentStream = ...
                    }
                }
            }
        }
    }
}
