using System;
using System.IO;
using System.Timers;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Base abstraction of auto update logic and behavior for the client
    /// </summary>
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        /// <summary>
        /// Settings manager
        /// </summary>
        protected readonly ISettingsManager SettingsManager;

        /// <summary>
        /// Path used when downloading the installer
        /// </summary>
        protected readonly string InstallerDownloadTempPath;

        // Action center request
        private readonly IActionCenterProvider _actionCenter;

        // File downloader
        private readonly FileDownloader _fileDownloader;

        // Download URL
        private string _downloadUrl;

        // Countdown timer for triggering an update and install
        private Timer _countDownInstallTimer;

        // The action that is handling the updates
        private NewClientUpdateAction _action;

        /// <summary>
        /// Initialize this instance.
        /// </summary>
        /// <param name="settingsManager">Client settings manager</param>
        /// <param name="actionCenter">For providing action requests</param>
        /// <param name="installerDownloadTempPath">Path where downloads should go</param>
        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter,
            string installerDownloadTempPath) : this(settingsManager, actionCenter, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        /// <summary>
        /// Initialize this instance.
        /// </summary>
        /// <param name="settingsManager">Client settings manager</param>
        /// <param name="actionCenter">For providing action requests</param>
        /// <param name="fileDownloader">Download provider</param>
        /// <param name="installerDownloadTempPath">Path where downloads should go</param>
        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter,
            string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;

            SettingsManager = settingsManager;
            _actionCenter = actionCenter;
            _fileDownloader = fileDownloader;
            // Completion and error events from the downloader drive the rest of the flow.
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadErrored;
        }

        /// <summary>
        /// Trigger a new version update by downloading the installer from the given url
        /// </summary>
        /// <returns>True when the download was started</returns>
        public bool TriggerVersionUpdate(string url)
        {
            // The return value of OnTriggerUpdate does not affect whether the download starts.
            OnTriggerUpdate(url);

            // Initiate download
            _fileDownloader.Download(url);
            // This is recorded after Download returns. If Download throws, the previous url is
            // kept. A call ignored because a download is running still records the url and returns
            // true.
            _downloadUrl = url;
            return true;
        }

        /// <summary>
        /// Removes an old action if exists.
        /// </summary>
        private void RemoveOldActionIfExists()
        {
            if (_action == null)
            {
                return;
            }

            RemoveRequest(_action, true);
        }

        /// <summary>
        /// Automatic installation flow after download is complete
        /// </summary>
        /// <param name="filePath">Path where the download file should be stored</param>
        private void HandleOnDownloadCompleted(string filePath)
        {
            // When verification fails, the file is deleted and no pending flag or action is set.
            if (!VerifyInstaller(filePath))
            {
                Log.Warn("Installer was downloaded but not verified");
                File.Delete(filePath);
                return;
            }

            OnDownloadComplete(filePath);

            // Notify the user that a version update is pending
            _actionCenter.HasPendingVersionUpdate = true;
            // The pending flag is also stored in settings, and HasPendingVersionUpdate reads it
            // from there.
            SettingsManager.HasPendingVersionUpdate = true;

            var action = new NewClientUpdateAction
            {
                UpdateState = "informed"
            };

            // Any earlier action is removed silently before the new one is tracked.
            RemoveOldActionIfExists();
            _action = action;

            action.OnCancel += () => { RemoveRequest(action); };
            action.OnUserInput += ConfirmVersionUpdate;

            RequestNewInput(action);
        }

        /// <summary>
        /// Trigger the new version update of the update is accepted
        /// </summary>
        /// <param name="url">The URL of the update</param>
        /// <returns><code>True</code> if the update was triggered successfully</returns>
        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        /// <summary>
        /// Actions to perform once the client application download is completed.
        /// </summary>
        /// <param name="filePath">The file path to the downloaded file</param>
        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        /// <summary>
        /// Methods for verify the integrity of the installation
        /// </summary>
        /// <param name="filePath">Path where the downloaded file is stored</param>
        /// <returns>True if the download was verified successfully</returns>
        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        /// <summary>
        /// Log a failed update download
        /// </summary>
        /// <param name="exception">Reason the download failed</param>
        private void HandleOnDownloadErrored(Exception exception)
        {
            Log.Error($"Client update download error: ${_downloadUrl} , ${exception}");
        }

        /// <summary>
        /// Clears the existing action for the action center and stops any running timer.
        /// </summary>
        private void ClearAction()
        {
            if (_action != null)
            {
                RemoveRequest(_action);
            }

            _countDownInstallTimer?.Stop();
        }

        /// <summary>
        /// Starts an interaction flow when a new client version is available for upgrade. Shows an action
        /// item in the action center and a toast. Sets up handling of user clicks on the action item and
        /// the 'Later' button in the toast.
        /// </summary>
         private void InformVersionUpdate(ErrorMessage errorMessage = null)
        {
            // This stops a running countdown, so returning to the informed state does not also
            // start an install.
            ClearAction();

            var action = new NewClientUpdateAction
            {
                UpdateState = "informed",
                ErrorMessage = errorMessage
            };

            RemoveOldActionIfExists();
            _action = action;

            action.OnCancel += () => { RemoveRequest(action); };
            action.OnUserInput += ConfirmVersionUpdate;

            RequestNewInput(action);
        }

         /// <summary>
         /// Get confirmation to install the prepared updated
         /// </summary>
         public void ConfirmVersionUpdate()
        {
            // _action is dereferenced here. An action must already have been shown by
            // HandleOnDownloadCompleted or InformVersionUpdate.
            _action.UpdateState = "confirmed";
            RequestNewInput(_action);

            // StartUpdating runs once, 2000 ms after the confirmed state is posted, on a timer
            // thread. AutoReset false keeps it from repeating.
            _countDownInstallTimer = new Timer { Interval = 2000 };
            _countDownInstallTimer.Elapsed += (s, e) => { StartUpdating(); };
            _countDownInstallTimer.AutoReset = false;
            _countDownInstallTimer.Enabled = true;
        }

        /// <inheritdoc />
        public bool HasPendingVersionUpdate()
        {
            // The answer comes from settings, not from state in this instance.
            return SettingsManager.HasPendingVersionUpdate;
        }

        /// <summary>
        /// Request a new input for the action center
        /// </summary>
        /// <param name="action">The action that shall be requested</param>
        private void RequestNewInput(IAction action)
        {
            _actionCenter.RequestNewInput(action);
        }

        /// <summary>
        /// Remove a request from the action center
        /// </summary>
        /// <param name="action">The action to remove</param>
        /// <param name="silent">Is this a silent removal</param>
        private void RemoveRequest(IAction action, bool silent = false)
        {
            _actionCenter.RemoveRequest(action, silent);
        }

        /// <summary>
        /// Show the informed try auto update with an error message
        /// </summary>
        /// <param name="errorMessage">The error message for explaining</param>
        protected void ShowError(ErrorMessage errorMessage)
        {
            // The user returns to the informed state with the message, and can confirm again from
            // there.
            InformVersionUpdate(errorMessage);
        }

        /// <inheritdoc />
        public abstract bool StartUpdating();
    }
}
