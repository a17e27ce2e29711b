using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Callback signatures for pushing changes in view action, sites, state, user actions, current
    /// view and shortcuts.
    /// </summary>
    public delegate void ViewActionUpdatedDelegate(Logic.Components.Ui.ProviderActions.Types.IViewAction loginAction);

    public delegate void SitesUpdatedDelegate(List<Site> sites);

    public delegate void SendStateDelegate(ModelData modelData);

    public delegate void UserActionsUpdatedDelegate(List<IUserAction> userActions);

    public delegate void CurrentViewUpdatedDelegate(string view);

    public delegate void AppShortcutsUpdatedDelegate(List<AppShortcut> appShortcuts);
}
