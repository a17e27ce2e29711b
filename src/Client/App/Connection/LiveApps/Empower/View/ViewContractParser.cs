/*
 * Picks the view contract to return by the model's View string: connection-state views go to a
 * ConnectedView, disconnecting to the static DisconnectingView, and anything else to a LoginView
 * using the view action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    public class ViewContractParser
    {
        private readonly LoginView _loginView;
        private readonly ConnectedView _connectedView;

        public ViewContractParser(EmpowerActionCenter empowerActionCenter) {
            _loginView = new LoginView(empowerActionCenter);
            _connectedView = new ConnectedView(empowerActionCenter);
        }

        public object GetViewData(IViewAction viewAction, ModelData model) {
            switch (model.View) {
                case "connected":
                case "connecting":
                case "noneconnected":
                case "partiallyconnected":
                    return _connectedView.GetContract(model);
                case "disconnecting":
                    return DisconnectingView.GetContract();
                // Unlisted strings, including a null View, land here and use viewAction rather
                // than model.
                default:
                    return _loginView.GetContract(viewAction);
            }
        }
    }
}
