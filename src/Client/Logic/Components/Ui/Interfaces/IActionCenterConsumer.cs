/*
 * The consumer side of the action center. It offers read-only state: connection status, status
 * message, display name, sites, entitlement tokens, ringfence rules, tun service settings, app
 * settings, shortcuts, provider name and a pending-update flag, with change events for many of
 * them. It also offers commands such as ready, logout, shutdown, settings, locale, confirming a
 * version update, wipe, reinitialize and app triggered or canceled. Pending consumer actions are
 * read through GetPendingConsumerActions.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    using System.Collections.Generic;
    using Controller.Contracts;
    using ClientApps.Types;
    using Shared.Client.App.Connection;
    using Shared.Client.App.Connection.LiveAppCreation;
    using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
    using Shared.Client.App;
    using Shared.Client.Vpn;
    using Ui.Types;

    public delegate void OnPendingUpdateDelegate();

    /// <summary>
    /// Only this delegate and the two string delegates carry the new value. The parameterless ones
    /// carry nothing, so a listener reads the matching property.
    /// </summary>
    public delegate void OnConnectionStatusDelegate(ConnectionStatus status);
    public delegate void StatusMessageUpdatedDelegate(string statusMessage);
    public delegate void DisplayNameUpdatedDelegate(string displayName);
    public delegate void SitesUpdatedDelegate();
    public delegate void EntitlementTokenUpdatedDelegate();
    public delegate void TunDriverSettingsChangedDelegate();

    /// <summary>
    /// The only update delegate that passes the whole AppShortcutStore.
    /// </summary>
    public delegate void AppShortcutsDelegate(AppShortcutStore appShortcutStore);

    public delegate void SendCurrentStateDelegate();

    public delegate void OnPendingConsumerActionsUpdatedDelegate();

    public interface IActionCenterConsumer
    {
        event AppShortcutsDelegate OnAppShortcutsUpdated;
        event OnConnectionStatusDelegate OnConnectionStatus;
        event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        event SitesUpdatedDelegate OnSitesUpdated;
        event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        /// <summary>
        /// Typed by OnConfirmVersionUpdateDelegate, which is declared alongside
        /// IActionCenterProvider in the same namespace.
        /// </summary>
        event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        event OnPendingUpdateDelegate OnPendingUpdateChanged;
        event SendCurrentStateDelegate OnSendCurrentState;
        event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

        ConnectionStatus ConnectionStatus { get; }
        string StatusMessage { get; }
        string DisplayName { get; }
        List<Site> Sites { get; }
        List<LiveEntitlementsInfo> EntitlementTokens { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        LiveTunServiceContract TunServiceSettings { get; }
        AppSettings AppSettings { get; }
        AppShortcutStore AppShortcutStore { get; }
        string IdentityProviderName { get; }
        bool HasPendingVersionUpdate { get; }

        void Ready(ReadyParams readyParams);
        /// <summary>
        /// Parameters run errorMessage then clearCredentials, with no defaults. LogoutDelegate uses
        /// the reverse order, with removeCredentials first.
        /// </summary>
        void Logout(ErrorMessage errorMessage, bool clearCredentials);
        void Shutdown();
        void SetAutoStart(bool autoStart);
        void SetDisplayName(string displayName);
        void CreateProfile();
        void SetEncodedMimeUrl(string url);
        void SetLocale(string locale);
        void ConfirmVersionUpdate();
        void WipeData();
        void ReinitializeConnections();
        void AppTriggered(string id);
        void AppCanceled();

        /// <summary>
        /// OnPendingConsumerActionsUpdated has no payload, so listeners call this method to get the
        /// current List of IAction.
        /// </summary>
        List<IAction> GetPendingConsumerActions();
    }
}
