// Stand-in for the Downloader library, which no package registry serves: one HTTP request per
// file, streamed to disk, with the request settings and progress events that the caller uses.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Downloader
{
    public class RequestConfiguration
    {
        public string Accept { get; set; }
        public DecompressionMethods AutomaticDecompression { get; set; }
        public CookieContainer CookieContainer { get; set; }
        public WebHeaderCollection Headers { get; set; }
        public bool KeepAlive { get; set; }
        public Version ProtocolVersion { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public string UserAgent { get; set; }
    }

    public class DownloadConfiguration
    {
        public int BufferBlockSize { get; set; }

        /// <summary>
        /// How often a download that lost its connection is tried again.
        /// </summary>
        public int MaxTryAgainOnFailover { get; set; }

        /// <summary>
        /// Never read in this stub, so it changes nothing. In the Downloader library it chooses
        /// whether the downloaded parts are kept in memory or in temporary files.
        /// </summary>
        public bool OnTheFlyDownload { get; set; }

        /// <summary>
        /// Milliseconds that the request and each read of the response may take.
        /// </summary>
        public int Timeout { get; set; }

        public RequestConfiguration RequestConfiguration { get; set; } = new RequestConfiguration();
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public DownloadProgressChangedEventArgs(double progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public double ProgressPercentage { get; }
    }

    public class DownloadService
    {
        private readonly DownloadConfiguration _configuration;

        public DownloadService(DownloadConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Raised as bytes arrive, and with 100 once the whole file is on disk.
        /// </summary>
        public event EventHandler<DownloadProgressChangedEventArgs> ChunkDownloadProgressChanged;

        public async Task DownloadFileTaskAsync(string address, string fileName)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await DownloadOnce(address, fileName);
                    return;
                }
                catch (WebException e) when (e.Response == null && attempt < _configuration.MaxTryAgainOnFailover)
                {
                }
            }
        }

        private async Task DownloadOnce(string address, string fileName)
        {
            var settings = _configuration.RequestConfiguration;
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Accept = settings.Accept;
            request.AutomaticDecompression = settings.AutomaticDecompression;
            request.CookieContainer = settings.CookieContainer;
            request.Headers.Add(settings.Headers);
            request.KeepAlive = settings.KeepAlive;
            request.ProtocolVersion = settings.ProtocolVersion;
            request.UseDefaultCredentials = settings.UseDefaultCredentials;
            request.UserAgent = settings.UserAgent;
            request.Timeout = _configuration.Timeout;
            request.ReadWriteTimeout = _configuration.Timeout;

            using (var response = await request.GetResponseAsync())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(fileName))
            {
                var buffer = new byte[_configuration.BufferBlockSize];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read);
                    received += read;
                    if (received < response.ContentLength)
                    {
                        ChunkDownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(100.0 * received / response.ContentLength));
                    }
                }
            }

            ChunkDownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(100));
        }
    }
}
