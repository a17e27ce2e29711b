/*
 * Keeps client settings as string entries in settings.json through a JsonFileStore: booleans as
 * "true" or "false", the selected provider as base64 and the controller URL as its string form.
 * The device id is made on first read and survives Wipe. The claims update interval is read once
 * in the constructor into TimeoutSettings, so later edits to that value in the file need a new
 * instance.
 */
using System;
using System.IO;
using Shared.Client;
using Shared.Client.App.Interfaces;

namespace Launcher
{
    /// <summary>
    /// Client settings kept in settings.json of the data folder.
    /// </summary>
    public class FileSettingsManager : ISettingsManager
    {
        private readonly JsonFileStore _store;
        private readonly string _dataFolder;

        public FileSettingsManager(string dataFolder)
        {
            _dataFolder = dataFolder;
            _store = new JsonFileStore(Path.Combine(dataFolder, "settings.json"));
            // Property initializers run before the constructor body, so TimeoutSettings already
            // exists here; a missing or non-integer value keeps its default interval.
            if (int.TryParse(_store.Get("deviceClaimsUpdateInterval"), out var interval))
            {
                TimeoutSettings.DeviceClaimsUpdateInterval = interval;
            }
        }

        /// <summary>
        /// Held in memory only and never written to settings.json.
        /// </summary>
        public bool IsService { get; set; }

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        public Uri ControllerUrl
        {
            // The stored string is parsed on each read; a value that is not an absolute URI makes
            // the getter throw UriFormatException.
            get => _store.Get("controllerUrl") is string url ? new Uri(url) : null;
            set => _store.Set("controllerUrl", value?.ToString());
        }

        public string PreferredProvider => _store.Get("preferredProvider");

        public bool DefaultRememberMe => GetBool("defaultRememberMe");

        public byte[] SelectedProvider
        {
            get => _store.Get("selectedProvider") is string value ? Convert.FromBase64String(value) : null;
            // Assigning null removes the entry rather than storing an empty string.
            set => _store.Set("selectedProvider", value == null ? null : Convert.ToBase64String(value));
        }

        public string PreferredAuthenticationCertificateName => _store.Get("preferredAuthenticationCertificateName");

        /// <summary>
        /// Derived on each read, not stored; a data folder "/srv/app" gives "/srv/app/scripts".
        /// </summary>
        public string ScriptsPath => Path.Combine(_dataFolder, "scripts");

        public string InstallerDownloadTemporaryPath => Path.Combine(_dataFolder, "installer");

        public bool AutoStart
        {
            get => GetBool("autoStart");
            set => SetBool("autoStart", value);
        }

        public bool HasPendingVersionUpdate
        {
            get => GetBool("hasPendingVersionUpdate");
            set => SetBool("hasPendingVersionUpdate", value);
        }

        public bool HasUserApproval
        {
            get => GetBool("hasUserApproval");
            set => SetBool("hasUserApproval", value);
        }

        public string ManagedAppConfig
        {
            get => _store.Get("managedAppConfig");
            set => _store.Set("managedAppConfig", value);
        }

        public string DisplayName
        {
            get => _store.Get("displayName");
            set => _store.Set("displayName", value);
        }

        /// <summary>
        /// The device id stays the same for this data folder once it has been made.
        /// </summary>
        public string DeviceId
        {
            get
            {
                // The first read creates a GUID and writes it at once, so later reads and other
                // instances on the same folder get the same id.
                var id = _store.Get("deviceId");
                if (id == null)
                {
                    id = Guid.NewGuid().ToString();
                    _store.Set("deviceId", id);
                }
                return id;
            }
        }

        public void Wipe()
        {
            // Reading DeviceId before Clear creates it if missing, so an id exists to put back
            // after the file is deleted.
            var deviceId = DeviceId;
            _store.Clear();
            _store.Set("deviceId", deviceId);
        }

        private bool GetBool(string key)
        {
            // Only the exact lowercase "true" counts; a missing key or "True" reads as false.
            return _store.Get(key) == "true";
        }

        private void SetBool(string key, bool value)
        {
            _store.Set(key, value ? "true" : "false");
        }
    }
}
