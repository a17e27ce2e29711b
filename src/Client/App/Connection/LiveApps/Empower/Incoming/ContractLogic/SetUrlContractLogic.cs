/*
 * Handles a set-URL request by bringing the UI to a controller URL login action and submitting the
 * given URL. If another action is current, it navigates to the controller first and submits once
 * with the URL cleared. Navigation failing or producing another action type returns InternalError,
 * and a URL that cannot be normalized returns BadUriFormatError.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetUrlContractLogic : EmpowerContractLogic<SetUrlContract>
    {
        public SetUrlContractLogic(SetUrlContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetUrlContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            if (!(viewAction is ControllerUrlLoginAction controllerUrlLoginAction))
            {
                if (!EmpowerLoginActionUtilities.TryGotoController(viewAction as ILoginAction, empowerActionCenter,
                    out var anyAction))
                {
                    return EmpowerJsonRpcReturnCodes.InternalError;
                }

                if (!(anyAction is ControllerUrlLoginAction derivedControllerUrlLoginAction))
                {
                    return EmpowerJsonRpcReturnCodes.InternalError;
                }

                controllerUrlLoginAction = derivedControllerUrlLoginAction;
                // The first submit clears any stored controller URL before the new one is applied.
                controllerUrlLoginAction.ClearControllerUrl = true;

                // When the submit fails, its own result code is returned instead of going on.
                if (!EmpowerLoginActionUtilities.ProcessActionSubmit(controllerUrlLoginAction, out var jsonRpcResult))
                {
                    return jsonRpcResult;
                }
            }

            var url = contract.Url;
            var normalizedControllerUrl = UrlFormatter.NormalizedControllerUrl(url);
            // Both values are set before the null check, so a bad URL leaves them on the action
            // but it is never submitted.
            controllerUrlLoginAction.ControllerUrlDisplayString = url;
            controllerUrlLoginAction.ControllerUrl = normalizedControllerUrl;
            if (normalizedControllerUrl == null)
            {
                return EmpowerJsonRpcReturnCodes.BadUriFormatError;
            }

            // The second submit's result is returned whether or not that submit succeeded.
            EmpowerLoginActionUtilities.ProcessActionSubmit(controllerUrlLoginAction, out var setUrlResult);
            return setUrlResult;
        }
    }
}
