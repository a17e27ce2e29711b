/*
 * Asks the user for the password of a certificate. It keeps the remedy properties and a factory
 * delegate that yields SignedData and exposes both to callers. The contract sent to the interface
 * holds only the message and the ShowSuccessfulCheck flag, and any response submits the action
 * without reading contract fields.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction<LiveEnterPasswordCertificateActionContract>
    {
        public RemedyProperties RemedyProperties { get; }

        public Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// remedyProperties must be non-null, since its DisplayName is read while calling the base
        /// constructor.
        /// </summary>
        public EnterPasswordCertificateAction(string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : base(message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        protected override void SubmitResponse(LiveEnterPasswordCertificateActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordCertificateAction]");
            Submit();
        }

        protected override LiveEnterPasswordCertificateActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: EnterPasswordCertificateAction]");
            return new LiveEnterPasswordCertificateActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
