using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Launcher
{
    /// <summary>
    /// System information of this machine; the device id is kept in the settings.
    /// </summary>
    public class LocalSystemInformationProvider : ISystemInformationProvider
    {
        private readonly FileSettingsManager _settings;

        public LocalSystemInformationProvider(FileSettingsManager settings)
        {
            _settings = settings;
        }

        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = _settings.DeviceId,
            MachineName = Environment.MachineName,
            Platform = PlatformInformation.PrintOs().ToLower()
        };

        public Os OsInformation
        {
            get
            {
                var description = PlatformInformation.PrintOs();
                return new Os(description, Environment.OSVersion.VersionString, Environment.OSVersion.Version.ToString(),
                    "desktop", PlatformInformation.PrintArchitectureType(), Environment.MachineName);
            }
        }

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Netfilter tables are loaded when a firewall is in use.
        /// </summary>
        public bool IsFirewallEnabled()
        {
            const string tables = "/proc/net/ip_tables_names";
            return File.Exists(tables) && File.ReadAllText(tables).Trim().Length > 0;
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new Dictionary<string, dynamic>());
        }

        /// <summary>
        /// A console program sees no user input devices, so the user never counts as idle.
        /// </summary>
        public int SystemIdleTime => 0;
    }
}
