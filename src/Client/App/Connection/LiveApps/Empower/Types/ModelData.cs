/*
 * Holds the state the Empower UI renders from: the current view name, app and tunnel settings,
 * pending user actions, sites and app shortcuts. Its fields are public and mutable, and
 * CreateDefault builds a starting instance through the private constructor.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public struct ModelData
    {
        public string View;
        public AppSettings AppSettings;
        public LiveTunServiceContract TunServiceSettings;
        public List<IUserAction> UserActions;
        public List<Site> Sites;
        public List<AppShortcut> AppShortcuts;

        private ModelData(string view,
            AppSettings appSettings,
            LiveTunServiceContract tunServiceSettings,
            List<IUserAction> userActions,
            List<Site> sites,
            List<AppShortcut> appShortcuts
        )
        {
            View = view;
            UserActions = userActions;
            Sites = sites;
            AppSettings = appSettings;
            TunServiceSettings = tunServiceSettings;
            AppShortcuts = appShortcuts;
        }

        /// <summary>
        /// Starts on the "login" view with empty, non-null lists, so consumers can enumerate
        /// UserActions, Sites and AppShortcuts without null checks; a default(ModelData) instead
        /// leaves every reference field null.
        /// </summary>
        public static ModelData CreateDefault()
        {
            var view = "login";
            var tunServiceSettings = new LiveTunServiceContract();
            return new ModelData(view, new AppSettings(), tunServiceSettings, new List<IUserAction>(),
                new List<Site>(), new List<AppShortcut>());
        }
    }
}
