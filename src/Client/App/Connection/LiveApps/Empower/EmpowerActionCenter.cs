/*
 * Turns an action-center consumer into events and request handlers for the Empower UI. The
 * constructor subscribes private callbacks to the consumer's events, and Dispose removes the same
 * set. Each callback reads fresh state from the consumer and raises this class's matching event,
 * while SendState packs everything into one ModelData snapshot. User actions get ids from a
 * bidirectional map, so ids sent to the UI resolve back to the same action objects. GetAction can
 * only resolve ids that GetUserActions has already assigned, and a Disconnecting status clears
 * both the map and the current view action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Parsing;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Utility;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerActionCenter : IDisposable
    {
        //Using a bidirectional dictionary to ensure that the same action have the same id every time (the dictionary is recreated as it is ephemral)
        private readonly BiDirectionalDictionary<IUserAction> _userActionToId = new BiDirectionalDictionary<IUserAction>();

        private IActionCenterConsumer ActionCenter { get; }

        /// <summary>
        /// The latest view action found among pending consumer actions. It is kept when an update
        /// contains none, becomes null again only through CleanUp, and feeds every view
        /// computation.
        /// </summary>
        public IViewAction ViewAction { get; private set; } = null;

        public AppSettings AppSettings => ActionCenter.AppSettings;
        public LiveTunServiceContract TunServiceSettings => ActionCenter.TunServiceSettings;
        public List<RingfenceRuleContract> RingfenceRules => ActionCenter.RingfenceRules;

        /// <summary>
        /// Recomputed on each read from the consumer's current connection status and ViewAction, so
        /// it is never cached.
        /// </summary>
        public string CurrentView => ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, ViewAction);

        public event ViewActionUpdatedDelegate OnViewActionUpdated;
        public event UserActionsUpdatedDelegate OnUserActionsUpdated;
        public event CurrentViewUpdatedDelegate OnCurrentViewUpdated;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event AppShortcutsUpdatedDelegate OnAppShortcutsUpdated;
        public event SettingsUpdatedDelegate OnSettingsUpdated;
        public event SendStateDelegate OnSendCurrentState;

        public EmpowerActionCenter(IActionCenterConsumer actionCenter)
        {
            ActionCenter = actionCenter;
            // Both of the next handlers react to the same pending-actions event, one for the view
            // action and one for the user actions.
            ActionCenter.OnPendingConsumerActionsUpdated += ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated += UserActionsUpdated;
            ActionCenter.OnConnectionStatus += CurrentViewUpdated;
            ActionCenter.OnSitesUpdated += SitesUpdated;
            ActionCenter.OnSendCurrentState += SendState;
            ActionCenter.OnAppShortcutsUpdated += AppShortcutsUpdated;
            ActionCenter.OnTunDriverSettingsChanged += TunSettingsUpdated;
        }
        /// <summary>
        /// Unsubscribes exactly the handlers added in the constructor, so the consumer stops
        /// calling into this instance; the two lists must stay in step.
        /// </summary>
        public void Dispose()
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated -= UserActionsUpdated;
            ActionCenter.OnConnectionStatus -= CurrentViewUpdated;
            ActionCenter.OnSitesUpdated -= SitesUpdated;
            ActionCenter.OnSendCurrentState -= SendState;
            ActionCenter.OnAppShortcutsUpdated -= AppShortcutsUpdated;
            ActionCenter.OnTunDriverSettingsChanged -= TunSettingsUpdated;
        }

        //Resets parts that shouldn't be present when consumer is logged out
        private void CleanUp()
        {
            ViewAction = null;
            // After this, ids previously sent to the UI no longer resolve and GetAction throws for
            // them until GetUserActions assigns new ones.
            _userActionToId.Clear();
        }

        public void RespondToDisplayName(string displayName)
        {
            ActionCenter.SetDisplayName(displayName);
            // A display-name change raises OnSettingsUpdated, while a locale change below does
            // not.
            SettingsUpdated();
        }

        public void RespondToSetLocale(string locale)
        {
            ActionCenter.SetLocale(locale);
        }

        public void RespondToAutoStart(bool autoStart)
        {
            ActionCenter.SetAutoStart(autoStart);
            SettingsUpdated();
        }

        public void RespondToClientUpdate(string id)
        {
            // GetAction already throws for an unknown id, so the else branch is reached only when
            // the id exists but belongs to another action type.
            if (GetAction(id) is NewClientUpdateAction clientUpdateAction)
            {
                // Processing is set before Submit runs, so any state read during submission
                // already shows the update as in progress.
                clientUpdateAction.Processing = true;
                clientUpdateAction.Submit();
            }
            else
            {
                throw new Exception($"Could not find clientUpdateAction with id '{id}'");
            }
        }

        public void RespondToAppTriggered(string id)
        {
            ActionCenter.AppTriggered(id);
        }

        public void RespondAppCanceled()
        {
            ActionCenter.AppCanceled();
        }

        public IUserAction GetAction(string id)
        {
            // The out value stays null when the id is absent, which is turned into an exception,
            // so callers never receive null.
            _userActionToId.GetObjectFromId(id, out var action);
            if (action == null)
            {
                throw new Exception($"Could not find userAction with id '{id}'");
            }
            return action;
        }

        public void ActivateAction(string id)
        {
            GetAction(id).Activate();
        }

        public void DeactivateAction(string id)
        {
            GetAction(id).Deactivate();
        }
        

        //Sends a custom model state object to empower to update UI
        private void SendState()
        {
            var modelData = new ModelData();
            modelData.View = ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, ViewAction);
            modelData.AppSettings = AppSettings;
            modelData.TunServiceSettings = TunServiceSettings;
            modelData.UserActions = GetUserActions();
            modelData.Sites = ActionCenter.Sites;
            // AppShortcuts is null when the consumer has no shortcut store; otherwise it is a new
            // list of its shortcuts.
            modelData.AppShortcuts = ActionCenter.AppShortcutStore?.GetShortcuts().ToList();
            OnSendCurrentState?.Invoke(modelData);
        }


        // ======== Consumer API action callbacks ======

        //Callback to receive new viewAction
        private void ViewActionUpdated()
        {
            var viewAction = ActionCenter.GetPendingConsumerActions().FindFirstViewAction();
            // When no view action is pending, the previous ViewAction stays in place and no event
            // is raised.
            if (viewAction == null)
            {
                return;
            }
            ViewAction = viewAction;
            OnViewActionUpdated?.Invoke(ViewAction);
        }

        //Helper method to get user actions with constant id
        private List<IUserAction> GetUserActions()
        {
            var userActions = ActionCenter.GetPendingConsumerActions().GetUserActions();
            foreach (var action in userActions)
            {
                // Only actions not yet in the map get a new id, which is stored in both directions
                // and written onto the action; known actions keep their id, which keeps ids stable
                // between updates.
                if (!_userActionToId.GetIdFromObject(action, out var id))
                {
                    id = IdGenerator.GenerateNewId();
                    _userActionToId.AddObject(action, id);
                    action.Id = id;
                }
            }
            return userActions;
        }


        // Callback to receive new userActions
        private void UserActionsUpdated()
        {
            // Assigns ids before anything is submitted or published, so the listeners receive
            // actions whose Id is already set.
            var userActions = GetUserActions();

            //Submit auto submitting actions
            var actions = ActionCenter.GetPendingConsumerActions();
            // Every pending OtpSeedInformationAction is submitted on a new task that is not
            // awaited, so this callback returns without waiting for those submissions.
            foreach (var seedAction in actions.FindAll(action => action is OtpSeedInformationAction))
            {
                new TaskFactory().StartNew(() => seedAction.Submit());
            }

            OnUserActionsUpdated?.Invoke(userActions);
        }

        // Callback to receive new ConnectionStatus
        private void CurrentViewUpdated(ConnectionStatus connectionStatus)
        {
            // Cleanup runs before parsing, so a Disconnecting view is computed with a null
            // ViewAction.
            if (connectionStatus == ConnectionStatus.Disconnecting)
            {
                CleanUp();
            }
            var currentView = ConnectionStatusToViewParser.Parse(connectionStatus, ViewAction);
            OnCurrentViewUpdated?.Invoke(currentView);
        }

        // Callback to receive new sites
        private void SitesUpdated()
        {
            List<Site> sites = ActionCenter.Sites;
            OnSitesUpdated?.Invoke(sites);
        }

        //Callback to receive new app shortcuts
        private void AppShortcutsUpdated(AppShortcutStore appShortcutStore)
        {
            // Hands listeners a new list built from the store, not the store itself.
            OnAppShortcutsUpdated?.Invoke(appShortcutStore.GetShortcuts().ToList());
        }

        //Callback to receive updated settings
        private void SettingsUpdated()
        {
            OnSettingsUpdated?.Invoke(AppSettings);
        }

        private void TunSettingsUpdated()
        {
            // A tunnel driver settings change has no event of its own and is published by
            // resending the whole model snapshot.
            SendState();
        }

        //Login / Logout
        public void Logout()
        {
            ActionCenter.Logout(null, true);
        }


        //Client control commands
        public void ShutdownClient()
        {
            ActionCenter.Shutdown();
        }

        public void Ready(ReadyParams readyParams)
        {
            ActionCenter.Ready(readyParams);
        }

    }
}
