/*
 * Downloads update files from the configured update server into local files and reports progress
 * along the way. The constructor builds one HttpClient that decompresses GZip or Deflate responses
 * and sends receive-progress events to a handler. That handler turns the cumulative byte count
 * into a per-event delta using m_LastDownloadSize. DownloadFile resets this counter before each
 * download. Because the counter is shared, deltas are only meaningful while one download at a time
 * runs on an instance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading.Tasks;

namespace jalvaRio.Data.Api
{
    public class Downloader
    {
        private DownloadProgressDelegate onDownloadProgress;
        public event DownloadProgressDelegate OnDownloadProgress
        {
            add { onDownloadProgress += value; }
            remove { onDownloadProgress -= value; }
        }

        private HttpClient m_HttpClient = null;
        private System.Threading.CancellationTokenSource DownloadStopSource;
        /// <summary>
        /// Cumulative bytes seen at the previous progress event, so the next event can report only
        /// the newly received bytes.
        /// </summary>
        private long m_LastDownloadSize;

        #region Constructors

        public Downloader()
        {
            DownloadStopSource = new System.Threading.CancellationTokenSource();

            var firstHandler = new HttpClientHandler();
            if (firstHandler.SupportsAutomaticDecompression)
            {
                firstHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            var progress = new ProgressMessageHandler();
            progress.HttpReceiveProgress += new EventHandler<HttpProgressEventArgs>(Downloader_HttpReceiveProgress);
            // The progress handler wraps the decompression handler, and the HttpClient sends its
            // requests through both.
            m_HttpClient = HttpClientFactory.Create(firstHandler, progress);

            m_HttpClient.BaseAddress = new Uri(Addresses.Server);
        }

        private void Downloader_HttpReceiveProgress(object sender, HttpProgressEventArgs e)
        {
            if (onDownloadProgress != null)
            {
                // For example, events at 4096 and then 10240 bytes report deltas of 4096 and 6144.
                long sizeDone = e.BytesTransferred - m_LastDownloadSize;
                m_LastDownloadSize = e.BytesTransferred;
                onDownloadProgress(e.TotalBytes, sizeDone, e.ProgressPercentage);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Downloads a given file
        /// </summary>
        /// <param name="updateId"></param>
        /// <param name="fileName"></param>
        /// <param name="fileHash"></param>
        public async Task<long> DownloadFile(string updateId, string fileHash, string fileName)
        {
            // Any failure, whether network, a non-success status or file I/O, is swallowed and 0
            // is returned. A failed download therefore looks the same as an empty file.
            try
            {
                // Without this reset, the first delta of a new download would be reduced by the
                // previous download's total.
                m_LastDownloadSize = 0;
                await DownloadFileAsync(updateId, fileHash, fileName);
                // The size returned is read back from the written file on disk, not taken from the
                // response.
                var file = new FileInfo(fileName);
                return file.Length;
            }
            catch (Exception)
            {
            }

            return 0;
        }

        public async Task DownloadFileAsync(string updateId, string fileHash, string fileName)
        {
            // The path is resolved against BaseAddress. fileName only names the local destination.
            var remoteFile = $"/updates/{updateId}/{fileHash}.db";
            // FileMode.Create truncates or creates the file before the request is sent. If the
            // request fails, an empty or partial file is left behind.
            using (var outFile = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory first.
                using (var response = await m_HttpClient.GetAsync(remoteFile, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode(); // throws if not 200-299
                    using (var stream = await response.Content.ReadAsStreamAsync())
                        await stream.CopyToAsync(outFile);
                }
            }
        }

        #endregion
    }

}
