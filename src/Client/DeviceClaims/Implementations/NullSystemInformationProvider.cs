/*
 * Supplies system information for device claims with mostly fixed answers: not admin, firewall
 * off, version "1.0", locale "en_us", idle time zero and one custom entry. OS text and MAC
 * addresses are read on each access from PlatformInformation and DeviceClaimCollector. The device
 * info is rebuilt on every read.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation
        {
            get
            {
                var description = PlatformInformation.PrintOs();
                var additionalInfo = PlatformInformation.PrintArchitectureType();
                // DeviceInfo is rebuilt for this read, so the machine name passed here is null.
                return new Os(description, description, "x", "desktop", additionalInfo, DeviceInfo.MachineName);
            }
        }

        /// <summary>
        /// Every read creates a new object with a fresh random device id, so two reads give
        /// different ids.
        /// </summary>
        public Interfaces.DeviceInfo DeviceInfo => new Interfaces.DeviceInfo
        {
            DeviceId = Guid.NewGuid().ToString(),
            MachineName = null,
            Platform = "all"
        };

        public bool IsAdmin()
        {
            return false;
        }

        public string GetClientVersion()
        {
            return "1.0";
        }

        public string GetLocale()
        {
            return "en_us";
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            var dict = new Dictionary<string, dynamic>
            {
                ["custom"] = "custom1"
            };
            return new ComparableDictionary(dict);
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        /// <summary>
        /// Reads MAC addresses through DeviceClaimCollector on every access.
        /// </summary>
        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();
        public int SystemIdleTime => 0;
    }
}
