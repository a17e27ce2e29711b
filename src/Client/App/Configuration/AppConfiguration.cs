/*
 * Holds the platform services the client uses. The settings manager and secure storage must be
 * given to the constructor and are readonly afterwards. The other services start as Null or
 * Default implementations, and callers can replace them by assigning the public fields.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        public ISystemInformationProvider SystemInformationProvider = new NullSystemInformationProvider();
        public IOnDemandClaimProvider DemandClaimProvider = new DefaultOnDemandClaimProvider();
        public IDeviceScriptHandler DeviceScriptHandler = new NullDeviceScriptHandler();
        public FIDO2.IFIDO2Communication FIDO2Communication = new FIDO2.FIDO2NullCommunication();
        public IPlatformTools PlatformTools = new NullPlatformTools();

        public readonly ISettingsManager SettingsManager;
        public readonly ISecureStorage SecureStorage;

        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }
    }
}
