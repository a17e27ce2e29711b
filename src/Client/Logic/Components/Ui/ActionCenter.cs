/*
 * Holds the client's UI-facing state: connection status, display name, status message, sites,
 * entitlements, ringfence rules, tunnel settings, app settings and the shortcut store. Each setter
 * or command call is turned into an event for subscribers. Alongside this it keeps a list of
 * pending actions: RequestNewInput adds an action if absent, makes it wait for input and announces
 * the change, while RemoveRequest and RemoveRequestWithType take actions out and finish them.
 * State events go through private Notify helpers that return early while ShouldNotifyConsumer is
 * false. Command events (logout, shutdown, ready, wipe, app triggers), the shortcut-store event
 * and the pending-update event bypass that flag. URLs are launched through the injected
 * IShortcutHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider, IAppLauncher
    {

        private string _displayName = "";
        private string _statusMessage = "";
        /// <summary>
        /// When false, events for pending actions, connection status, display name, status message,
        /// sites, entitlements, tunnel settings and app settings are dropped, but the new values
        /// are still stored, so a later SendCurrentState or setter call is needed to bring
        /// subscribers up to date.
        /// </summary>
        public bool ShouldNotifyConsumer { get; set; } = true;
        private bool _hasPendingVersionUpdate;
        private ConnectionStatus _status;
        private List<Site> _sites = new List<Site>();
        private List<LiveEntitlementsInfo> _entitlementTokens = new List<LiveEntitlementsInfo>();
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        /// <summary>
        /// Pending actions in insertion order; RequestNewInput adds, RemoveAction and CleanUp
        /// remove, and GetPendingConsumerActions hands out copies.
        /// </summary>
        private readonly List<IAction> _actions;
        /// <summary>
        /// Has no initial value; CleanUp calls Clear on it, so it must be assigned through
        /// AppShortcutStore before CleanUp or Dispose runs.
        /// </summary>
        private AppShortcutStore _appShortcutStore;
        private LiveTunServiceContract _tunServiceSettings = new LiveTunServiceContract();
        private readonly IShortcutHandler _shortcutHandler;

        public event AppShortcutsDelegate OnAppShortcutsUpdated;
        public event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event OnConnectionStatusDelegate OnConnectionStatus;
        public event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        public event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        public event SettingsUpdatedDelegate OnSettingsUpdated;
        public event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        public event OnLocaleInvokedDelegate OnLocaleInvoked;
        public event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        public event OnCleanUpStateDelegate OnCleanUpState;
        public event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        public event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        public event OnPendingUpdateDelegate OnPendingUpdateChanged;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event CreateProfileDelegate OnCreateProfile;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCanceledDelegate OnAppCanceled;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public string IdentityProviderName { get; set; }
        public string OneTimeCaFingerprint { get; set; }
        public bool DeviceRingfence { get; set; }
        public string TunIp4 { get; set; }
        public string TunIp6 { get; set; }
        public bool HasPendingVersionUpdate
        {
            get => _hasPendingVersionUpdate;
            // Raises OnPendingUpdateChanged only on a real change (false to true or back), and
            // regardless of ShouldNotifyConsumer.
            set
            {
                if (_hasPendingVersionUpdate == value)
                {
                    return;
                }
                _hasPendingVersionUpdate = value;
                OnPendingUpdateChanged?.Invoke();
            }
        }

        public AppSettings AppSettings { get; set; }
        public ClientType ClientType { get; set; }

        /// <summary>
        /// Uses a DesktopShortcutHandler for Launch; the other constructor lets a different handler
        /// be injected.
        /// </summary>
        public ActionCenter(ClientType clientType) : this(new DesktopShortcutHandler(), clientType)
        {
        }

        public ActionCenter(IShortcutHandler shortcutHandler, ClientType clientType)
        {
            _actions = new List<IAction>();
            _shortcutHandler = shortcutHandler;
            ClientType = clientType;
        }

        public string DisplayName
        {
            get => _displayName;
            // Unlike ConnectionStatus, this raises the event even when the same name is set again.
            set
            {
                _displayName = value;
                NotifyOnDisplayNameUpdated(_displayName);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOnStatusMessageUpdated(_statusMessage);
            }
        }

        public ConnectionStatus ConnectionStatus
        {
            get => _status;
            set
            {
                // Only an actual change is logged and announced; setting the current status again
                // does nothing, including leaving the status message as it is.
                if (_status != value)
                {
                    Log.Debug($"New connection status '{value}'");
                    // Written to the field rather than through StatusMessage, so the old message
                    // is dropped without an OnStatusMessageUpdated event.
                    _statusMessage = "";
                    _status = value;
                    NotifyOnConnectionStatusUpdates(_status);
                }
            }
        }

        public List<Site> Sites
        {
            get => _sites;
            set
            {

                // Stores the given list reference itself, and the event fires even if the same
                // list is assigned again.
                _sites = value;
                NotifyOnSitesUpdated();
            }
        }

        public List<LiveEntitlementsInfo> EntitlementTokens
        {
            get => _entitlementTokens;
            set
            {

                _entitlementTokens = value;
                NotifyOnEntitlementUpdated();
            }
        }

        public List<RingfenceRuleContract> RingfenceRules
        {
            get => _ringfenceRules;
            set
            {

                // Ringfence rule changes raise the same entitlement event as EntitlementTokens, so
                // that event's subscribers see both kinds of change.
                _ringfenceRules = value;
                NotifyOnEntitlementUpdated();
            }

        }

        public LiveTunServiceContract TunServiceSettings
        {
            get => _tunServiceSettings;
            set
            {
                _tunServiceSettings = value;
                NotifyOnTunServiceSettingsChanged();
            }
        }

        /// <summary>
        /// The pending-actions event is still subject to ShouldNotifyConsumer, whereas
        /// OnSendCurrentState is always raised.
        /// </summary>
        public void SendCurrentState()
        {
            NotifyOnPendingConsumerActionsUpdated();
            OnSendCurrentState?.Invoke();
        }

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set
            {
                _appShortcutStore = value;
                // Raised regardless of ShouldNotifyConsumer, and passes the new store, which may
                // be null.
                OnAppShortcutsUpdated?.Invoke(_appShortcutStore);
            }
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Resets sites through the field, so no sites event is raised. OTP actions get their tasks
        /// stopped, but no action has Finish called, unlike removal through RemoveAction.
        /// </summary>
        public void CleanUp()
        {
            _sites = new List<Site>();
            foreach (var action in _actions)
            {
                (action as OtpAction)?.StopTask();
            }
            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Log.Debug("[Logout]");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown()
        {
            Log.Debug("[Shutdown]");
            NotifyOnShutdown();
        }

        public void WipeData()
        {
            Log.Debug("[WipeData]");
            NotifyOnWipeData();
        }

        public void Ready(ReadyParams readyParams)
        {
            Log.Debug("[Ready]");
            NotifyOnReady(readyParams);
        }

        public void SetAutoStart(bool autoStart)
        {
            // Requires AppSettings to be set; the object is changed in place and the same instance
            // is passed to subscribers.
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetDisplayName(string displayName)
        {
            // Changes the stored profile name only; the DisplayName property and its event are
            // untouched.
            AppSettings.Profile.DisplayName = displayName;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void CreateProfile()
        {
            OnCreateProfile?.Invoke();
        }

        public void SetEncodedMimeUrl(string url) => OnEncodedMimeUrlInvoked?.Invoke(url);

        public void SetLocale(string locale) => OnLocaleInvoked?.Invoke(locale);

        public void ConfirmVersionUpdate() => OnConfirmVersionUpdateInvoked?.Invoke();

        public void ReinitializeConnections() => OnReinitializeConnections?.Invoke();

        public void AppTriggered(string id) => OnAppTriggered?.Invoke(id);

        public void AppCanceled() => OnAppCanceled?.Invoke();

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Debug("[GetPendingConsumerActions]");
            // A copy, so callers can enumerate it while actions are added or removed.
            return new List<IAction>(_actions);
        }

        public void Launch(Uri uri)
        {
            Log.Info($"Launching App with URL '{uri}'");

            // Launch through our handler.
            _shortcutHandler.HandleUrl(uri.ToString());
        }

        public void RequestNewInput(IAction action)
        {
            // Changed is true only while WaitForUserInput and the pending-actions event run, and
            // is reset afterwards, so subscribers see it set for the action just re-requested.
            var userAction = action as IUserAction;
            if (userAction != null)
            {
                userAction.Changed = true;
            }

            // An action already pending is not added twice, but it is still made to wait again and
            // announced again.
            if (!_actions.Contains(action))
            {
                AddAction(action);
            }
            Log.Debug("[RequestNewInput: RequestNewInput]");
            action.WaitForUserInput();
            NotifyActionUpdated(action);


            if (userAction != null)
            {
                userAction.Changed = false;
            }
        }

        public bool Exists(IAction action)
        {
            // Matches by reference identity, since == on an interface type compares references.
            return _actions.Exists(existingAction => existingAction == action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            Log.Debug("[CreateActionRequest: ConsumerAction]");
            RemoveAction(action, silent);
        }

        public void RemoveRequestWithType(string actionType)
        {
            Log.Debug("[RemoveRequestWithType: " + actionType + "]");
            var actionsWithType = new List<IAction>();
            // A copy is enumerated: the logic thread may request new input meanwhile.
            foreach (var action in new List<IAction>(_actions))
            {
                if (action.CreateContract("1").Type == actionType)
                {
                    actionsWithType.Add(action);
                }
            }

            foreach (var action in actionsWithType)
            {
                RemoveAction(action);
            }

        }

        private void NotifyActionUpdated(IAction action)
        {
            // A null action raises no event.
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void AddAction(IAction action)
        {
            _actions.Add(action);
        }

        private void RemoveAction(IAction action, bool silent = false)
        {
            // Removing an action that is not pending is a no-op: no Finish and no event.
            if (!ActionAlreadyExist(action))
            {
                return;
            }

            try
            {
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed");
                return;
            }

            // Runs only after a successful removal; silent suppresses the event but not Finish.
            action.Finish();

            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private bool ActionAlreadyExist(IAction action)
        {
            return _actions.Contains(action);
        }

        private void NotifyOnShutdown()
        {
            OnShutdown?.Invoke();
        }

        private void NotifyOnWipeData()
        {
            OnWipeData?.Invoke();
        }

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        private void NotifyOnReady(ReadyParams readyParams)
        {
            Log.Debug("[NotifyOnReady]");
            OnReady?.Invoke(readyParams);
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace($"Should notify set to '{ShouldNotifyConsumer}'");

            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnDisplayNameUpdated(string displayName)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnDisplayNameUpdated]");
            OnDisplayNameUpdated?.Invoke(displayName);
        }

        private void NotifyOnStatusMessageUpdated(string statusMessage)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnStatusMessageUpdated]");
            OnStatusMessageUpdated?.Invoke(statusMessage);
        }

        private void NotifyOnSitesUpdated()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnServiceUpdated]");
            OnSitesUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnEntitlementUpdated]");
            OnEntitlementTokenUpdated?.Invoke();
        }

        private void NotifyOnTunServiceSettingsChanged()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("NotifyOnTunServiceSettingsChanged");
            OnTunDriverSettingsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }
            Log.Debug("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
    }
}
