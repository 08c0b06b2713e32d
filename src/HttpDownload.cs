/*
 * Centralizes the core's HTTP: CreateClient returns a client with a 30-second timeout and a fixed
 * User-Agent, and DownloadToFileAsync uses one such client to stream a single GET response into a
 * file while reporting progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// The one way the core downloads: an HttpClient with the launcher's User-Agent, and GET of a
    /// URL into a file with byte progress.
    /// </summary>
    internal static class HttpDownload
    {
        /// <summary>
        /// Called after each written chunk with the running byte count, the announced length and
        /// the average rate since the status was checked.
        /// </summary>
        public delegate void BytesReport(long downloadedBytes, long totalBytes, double bytesPerSecond);

        public static HttpClient CreateClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ZalveTecLauncher/2.0");
            return http;
        }

        /// <summary>
        /// totalBytes is the announced length, or -1 when the server gives none.
        /// </summary>
        public static async Task DownloadToFileAsync(string url, string path, BytesReport report)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var http = CreateClient())
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // A failing status throws before the output file is opened, so an error page is
                // never written to disk, although the folder above may already exist.
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? -1;
                var clock = Stopwatch.StartNew();
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        done += read;
                        // The rate divides the bytes by the elapsed seconds, with a floor of 1 ms:
                        // 163840 bytes after 0.5 s report 327680 B/s, and a chunk read within the
                        // first millisecond is divided by 0.001 instead of zero.
                        if (report != null)
                            report(done, total, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
                    }
                }
            }
        }
    }
}
