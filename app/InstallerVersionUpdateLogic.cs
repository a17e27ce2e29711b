/*
 * Saves the path of the downloaded installer when the base class reports the download.
 * StartUpdating then marks the file executable on non-Windows systems, starts it as a separate
 * process and clears the pending-update flag. Any exception is logged and shown to the user, and
 * false is returned with the flag left set.
 */
using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Launcher
{
    /// <summary>
    /// Runs the downloaded installer once the user confirmed the update.
    /// </summary>
    public class InstallerVersionUpdateLogic : VersionUpdateLogic
    {
        /// <summary>
        /// Set by OnDownloadComplete; StartUpdating starts whatever path it holds.
        /// </summary>
        private string _installerPath;

        public InstallerVersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter)
            : base(settingsManager, actionCenter, settingsManager.InstallerDownloadTemporaryPath)
        {
        }

        protected override void OnDownloadComplete(string filePath)
        {
            _installerPath = filePath;
        }

        public override bool StartUpdating()
        {
            try
            {
                if (!System.OperatingSystem.IsWindows())
                {
                    // Adds the owner-execute bit while keeping the file's other mode bits.
                    File.SetUnixFileMode(_installerPath, File.GetUnixFileMode(_installerPath) | System.IO.UnixFileMode.UserExecute);
                }
                Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = false });
                // Cleared only after Process.Start returned, so a failed start leaves the update
                // pending.
                SettingsManager.HasPendingVersionUpdate = false;
                return true;
            }
            catch (System.Exception e)
            {
                Log.Error($"Could not start the installer '{_installerPath}': {e.Message}");
                ShowError(new ErrorMessage(e.Message));
                return false;
            }
        }
    }
}
