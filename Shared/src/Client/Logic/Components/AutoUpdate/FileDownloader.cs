namespace Shared.Client.Logic.Components.AutoUpdate {
    using Debug;
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Download a file using HTTPClient.
    /// </summary>
    public class FileDownloader {
        private static readonly HttpClient Client = new HttpClient { MaxResponseContentBufferSize = 150_000_000L };

        private readonly string _downloadDestinationPath;

        private bool _downloading;
        protected bool UsesTemporaryDirs;

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;

        /// <param name="downloadDestinationPath">Path to the folder the downloaded file will be stored in.</param>
        public FileDownloader(string downloadDestinationPath) {
            _downloadDestinationPath = downloadDestinationPath;
        }

        public virtual void SetFolderPermission(string path) { }

        /// <summary>
        /// Create a new task to asynchronously download a file.
        /// </summary>
        protected virtual void DownloadFile(string url, string filePath) {
            Task.Run(() => DownloadFileAsync(url, filePath));
        }

        /// <summary>
        /// Download a file from a URL to a location using HTTPClient.
        /// </summary>
        /// <param name="url">URL of the file to be downloaded.</param>
        /// <param name="filePath">Path the downloaded file will be stored in.</param>
        ///
        /// Method is protected virtual to be able to mock it in tests.
        protected virtual async Task DownloadFileAsync(string url, string filePath) {
            try {
                // Delete file if it already exists
                if (File.Exists(filePath)) { File.Delete(filePath); }

                // Download response and then copy the result to a filestream
                var response = await Client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using (var fs = new FileStream(filePath, FileMode.CreateNew)) {
                    await response.Content.CopyToAsync(fs);
                }

                Log.Info($"Download completed, file is in '{filePath}'");
                OnDownloadCompleted?.Invoke(filePath);
            } catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException || e is UnauthorizedAccessException) {
                _downloading = false;
                Log.Error($"Error during file download. {e.Message}");

                try {
                    File.Delete(filePath);
                    if (UsesTemporaryDirs) {
                        Directory.Delete(_downloadDestinationPath, false);
                    }
                }
                catch (Exception ex) {
                    Log.Warn($"Failed to delete failed download in {filePath}. {ex.Message}");
                }

                OnDownloadErrored?.Invoke(e);
            }
            _downloading = false;
        }

        public void Download(string url) {
            if (_downloading) {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            _downloading = true;

            // Create directories in the installer path if needed
            var installerPath = _downloadDestinationPath;
            var directoryInfo = new DirectoryInfo(installerPath);
            if (!directoryInfo.Exists) {
                directoryInfo.Create();
                SetFolderPermission(directoryInfo.FullName);
            }

            var uri = new Uri(url);
            var fileName = Path.GetFileName(uri.LocalPath);
            installerPath = Path.Combine(installerPath, fileName);

            Log.Info($"Starting package download to '{installerPath}' from '{url}'.");
            DownloadFile(url, installerPath);
        }
    }
}
