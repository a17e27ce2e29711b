using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Class for downloading files asynchronously
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Keeps track on if a download is in progress
        /// </summary>
        private bool _downloading;

        /// <summary>
        /// Destination download path
        /// </summary>
        private readonly string _downloadDestinationPath;

        /// <summary>
        /// The output when the download was completed
        /// </summary>
        public event FileDownloadCompleted OnDownloadCompleted;

        /// <summary>
        /// Output called when download error is encountered
        /// </summary>
        public event FileDownloadErrored OnDownloadErrored;

        /// <summary>
        /// Whether the download destination folder is temporary and removed when a download fails
        /// </summary>
        protected bool UsesTemporaryDirs;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="downloadDestinationPath">Download destination path</param>
        public FileDownloader(string downloadDestinationPath)
        {
            // The path is a directory. Download appends the file name taken from the url.
            _downloadDestinationPath = downloadDestinationPath;
        }

        /// <summary>
        /// Set Folder Permission with add users and groups passed in(platform-specific)
        /// </summary>
        /// <param name="path"></param>
        public virtual void SetFolderPermission(string path)
        {
        }

        /// <summary>
        /// Public interface to the download file method
        /// Overridable though, so that decorated downloaders can change the way they download,
        /// especially one that have to support Windows XP. In that case, this function has to be overriden
        /// </summary>
        /// <param name="url">URL to project</param>
        /// <param name="filePath">Save location of downloaded file</param>
        protected virtual void DownloadFile(string url, string filePath)
        {
            // Download file
            using (WebClient webClient = new WebClient())
            {
                // The lambda captures filePath so the completion handler knows which file to
                // report or delete.
                webClient.DownloadFileCompleted += (sender, e) => HandleFileCompleted(sender, e, filePath);
                webClient.DownloadProgressChanged += DownloadProgressChanged;
                webClient.DownloadFileAsync(new Uri(url), filePath);
            }
        }

        /// <summary>
        /// An event that is trigged when a web request has progressed
        /// </summary>
        /// <param name="sender">The object that called this event</param>
        /// <param name="e">Event arguments</param>
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            WebClient client = (WebClient)sender;
            // 150000000 bytes is 150 MB in decimal units, about 143 MiB. TotalBytesToReceive is -1
            // when the server sends no length, and then no limit applies. Cancelling ends in
            // HandleFileCompleted with Cancelled set.
            if (e.TotalBytesToReceive > 150000000) //A safe upper limit of 150 MB
            {
                Log.Warn("Update file too large, aborting.");
                client.CancelAsync();
            }
        }

        /// <summary>
        /// Start the download of the package from the given url
        /// </summary>
        /// <param name="url">URL to project</param>
        public void Download(string url)
        {
            // The new url is dropped here; it is not stored for later.
            if (_downloading)
            {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            var downloadDestinationPath = _downloadDestinationPath;
            var destinationDirectory = new DirectoryInfo(downloadDestinationPath);
            // Folder permissions are only set when this call creates the directory.
            if (!destinationDirectory.Exists)
            {
                destinationDirectory.Create();
                SetFolderPermission(destinationDirectory.FullName);
            }

            // Only the last segment of the url path is used, and any query is ignored. For
            // example, "/updates/setup.msi?v=2" saves as "setup.msi".
            var downloadFileName = new Uri(url).LocalPath;
            downloadDestinationPath = Path.Combine(downloadDestinationPath, Path.GetFileName(downloadFileName));
            Log.Info($"Starting downloading package to '{downloadDestinationPath}' from '{url}'.");
            // The flag is set before starting and cleared in HandleFileCompleted, or in the catch
            // below when starting throws.
            _downloading = true;
            try
            {
                DownloadFile(url, downloadDestinationPath);
            }
            catch
            {
                // A download that failed to start does not block the next one.
                _downloading = false;
                throw;
            }
        }

        /// <summary>
        /// Download the file without progress tracking
        /// </summary>
        /// <param name="url">URL to project</param>
        /// <param name="filePath">Save location of downloaded file</param>
        private void DownloadFileNative(string url, string filePath)
        {
            // Download file
            using (WebClient webClient = new WebClient())
            {
                // No progress handler is attached, so the 150 MB limit does not apply to this
                // path.
                webClient.DownloadFileCompleted += (sender, e) => HandleFileCompleted(sender, e, filePath);
                webClient.DownloadFileAsync(new Uri(url), filePath);
            }
        }

        /// <summary>
        /// Common part of completing a file download
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        /// <param name="filePath">Downloaded file path</param>
        protected void HandleFileCompleted(object sender, AsyncCompletedEventArgs e, string filePath)
        {
            // A cancellation from the size limit also lands here, with Error null.
            if (e.Error != null || e.Cancelled)
            {
                // Download fails
                Log.Error("Error during downloading file. " + e.Error?.Message);
                if (e.Error?.InnerException != null)
                {
                    Log.Warn("File download possibly failed due to: " + e.Error.InnerException.Message);
                }

                // Attempt to clean up the file from the temporary path, but we don't catch Excpetions directly
                try
                {
                    File.Delete(filePath); // Remove garbage from destination folder
                    if (UsesTemporaryDirs)
                    {
                        // Directory.Delete without recursion throws if anything is left in the
                        // folder. The catch below logs that.
                        Directory.Delete(_downloadDestinationPath); // Remove entire auto-update folder
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
                }

                // The argument is null when the download was cancelled rather than failed.
                OnDownloadErrored?.Invoke(e.Error);
            }
            else
            {
                Log.Info($"Download completed, file is in '{filePath}'");
                OnDownloadCompleted?.Invoke(filePath);
            }

            // The flag is cleared only after the events fire, so a handler that calls Download
            // again is ignored.
            _downloading = false;
        }
    }
}
