/*
 * Handles a verify-certificate request: when the current action is a TrustCertificateAction, it
 * marks the certificate trusted, submits the action and returns the submit result. Any other
 * action returns InternalError.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class VerifyCertificateContractLogic : EmpowerContractLogic<VerifyCertificateContract>
    {
        public VerifyCertificateContractLogic(VerifyCertificateContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(VerifyCertificateContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            if (viewAction is TrustCertificateAction trustCertificateAction)
            {
                trustCertificateAction.TrustCertificate = true;

                EmpowerLoginActionUtilities.ProcessActionSubmit(trustCertificateAction, out var trustCertificateResult);
                return trustCertificateResult;
            }

            return EmpowerJsonRpcReturnCodes.InternalError;
        }
    }
}
