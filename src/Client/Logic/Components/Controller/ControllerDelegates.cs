/*
 * Delegates for a DNS settings change and for a boolean fipsEnabled config update.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public delegate void DnsSettingsChanged();

    public delegate void FipsEnabledConfigUpdated(bool fipsEnabled);
}
