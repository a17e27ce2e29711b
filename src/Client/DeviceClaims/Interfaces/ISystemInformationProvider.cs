/*
 * Supplies device, OS, MAC address, admin, version, locale, firewall, idle-time and custom system
 * information for device claims.
 */
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }
        ComparableList MacAddresses { get; }
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
        ComparableDictionary GetCustomSystemInformation();
        int SystemIdleTime { get; }
    }
}
