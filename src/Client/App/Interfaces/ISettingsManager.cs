using System;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Persisted client settings. AppConfiguration requires an instance at construction.
    /// </summary>
    public interface ISettingsManager
    {
        bool IsService { get; set; }

        TimeoutSettings TimeoutSettings { get; }

        /// <summary>
        ///     Stores the current controller url in settings.
        /// </summary>
        Uri ControllerUrl { set; get; }

        /// <summary>
        ///     Preferred provider id for when launching client.
        /// </summary>
        string PreferredProvider { get; }

        /// <summary>
        ///     Returns the default "Remember me" state for the current user.
        /// </summary>
        bool DefaultRememberMe { get; }

        /// <summary>
        /// Returns the ID of the currently selected provider, null else.
        /// </summary>
        byte[] SelectedProvider { set; get; }

        /// <summary>
        /// Returns the name of the preferred authentication certificate to use.
        /// </summary>
        string PreferredAuthenticationCertificateName { get; }

        /// <summary>
        ///     Folder path to store scripts.
        /// </summary>
        string ScriptsPath { get; }

        /// <summary>
        ///     Temporary folder path to store the installer.
        /// </summary>
        string InstallerDownloadTemporaryPath { get; }

        /// <summary>
        ///     Returns if client should autostart.
        /// </summary>
        bool AutoStart { get; set; }

        /// <summary>
        ///     Whether the client has a pending auto-update.
        /// </summary>
        bool HasPendingVersionUpdate { get; set; }

        void Wipe();

        /// <summary>
        /// Whether the user will automatically approve the installation of the device certificate.
        /// </summary>
        bool HasUserApproval { get; set; }

        /// <summary>
        /// The managed app config to be retrieved by app system extensions.
        /// </summary>
        string ManagedAppConfig { get; set; }

        string DisplayName { get; set; }
    }
}
