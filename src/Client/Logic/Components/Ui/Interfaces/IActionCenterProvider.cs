/*
 * The provider side of the action center. It launches apps through IAppLauncher and raises events
 * for commands coming from the UI. It tracks IAction requests, which can be added, removed by
 * instance or by type string, and tested for existence. Its settable state mirrors
 * IActionCenterConsumer's getters and adds a few provider-only fields.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    using System.Collections.Generic;
    using Controller.Contracts;
    using ClientApps.Interfaces;
    using ClientApps.Types;
    using DeviceClaims;
    using Shared.Client.App.Connection;
    using Shared.Client.App.Connection.LiveAppCreation;
    using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
    using Shared.Client.App;
    using Shared.Client.Tokens;
    using Shared.Client.Vpn;
    using Ui.Types;
    using Logic.IdentityProviders;

    public delegate void AppTriggeredDelegate(string id);

    public delegate void AppCanceledDelegate();

    public delegate void ShutdownDelegate();

    public delegate void LoginDelegate(Credentials credentials);

    /// <summary>
    /// removeCredentials comes first here, while Logout on both interfaces takes errorMessage
    /// first.
    /// </summary>
    public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

    public delegate void ReadyDelegate(ReadyParams readyParams);

    public delegate void WipeDataDelegate();

    public delegate void SettingsUpdatedDelegate(AppSettings settings);

    public delegate void EncodedMimeUrlInvokedDelegate(string url);

    public delegate void OnCleanUpStateDelegate();

    public delegate void OnLocaleInvokedDelegate(string locale);

    public delegate void OnConfirmVersionUpdateDelegate();

    public delegate void OnReinitializeConnectionsDelegate();

    public delegate void CreateProfileDelegate();

    public delegate void ProviderNamesUpdatedDelegate(List<IdentityProvider> providers);

    public delegate void ValidateControllerDelegate(string controllerUrl);

    public interface IActionCenterProvider : IAppLauncher
    {
        event AppTriggeredDelegate OnAppTriggered;
        event AppCanceledDelegate OnAppCanceled;
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event SettingsUpdatedDelegate OnSettingsUpdated;
        event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        event OnLocaleInvokedDelegate OnLocaleInvoked;
        event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        event OnCleanUpStateDelegate OnCleanUpState;
        /// <summary>
        /// Same event name and delegate as on IActionCenterConsumer, so one handler method fits
        /// both.
        /// </summary>
        event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        event CreateProfileDelegate OnCreateProfile;

        void SendCurrentState();

        /// <summary>
        /// Both parameters are optional: Logout() passes a null message and true for
        /// clearCredentials.
        /// </summary>
        void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true);
        void CleanUp();

        bool ShouldNotifyConsumer { get; set; }
        void RequestNewInput(IAction action);

        /// <summary>
        /// silent defaults to false, so a plain RemoveRequest(action) is not silent.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
        /// <summary>
        /// Removes by a string type name rather than by IAction instance.
        /// </summary>
        void RemoveRequestWithType(string actionType);

        bool Exists(IAction action);

        /// <summary>
        /// These setters pair with IActionCenterConsumer getters of the same names and types.
        /// </summary>
        ConnectionStatus ConnectionStatus { get; set; }
        string DisplayName { get; set; }
        string StatusMessage { get; set; }
        List<Site> Sites { get; set; }
        List<LiveEntitlementsInfo> EntitlementTokens { get; set; }
        List<RingfenceRuleContract> RingfenceRules { get; set; }
        LiveTunServiceContract TunServiceSettings { get; set; }
        AppSettings AppSettings { get; set; }
        string IdentityProviderName { get; set; }
        /// <summary>
        /// OneTimeCaFingerprint, DeviceRingfence, TunIp4, TunIp6 and ClientType are the only
        /// properties here with no IActionCenterConsumer getter.
        /// </summary>
        string OneTimeCaFingerprint { get; set; }
        bool DeviceRingfence { get; set; }
        string TunIp4 { get; set; }
        string TunIp6 { get; set; }
        bool HasPendingVersionUpdate { get; set; }
        ClientType ClientType { get; set; }
        AppShortcutStore AppShortcutStore { get; set; }
    }
}
