/*
 * Prompts for a one-time password as a remedy step, optionally in push or FIDO2 mode. The contract
 * sends the message, the extra error text, the mode flags and ShowSuccessfulCheck. The PIN comes
 * back through SubmitResponse or a direct SubmitPin call and is stored in Otp before Submit.
 * Background push and FIDO2 tasks can be attached and are stopped together through StopTask.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpAction : UserAction<LiveOtpActionContract>
    {
        public RemedyProperties RemedyProperties { get; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string RadiusState { get; set; }

        public int Timeout { get; set; }

        public bool Push { get; set; }

        public bool FIDO2 { get; set; }

        public bool SendPassword { get; set; }

        public PushOtpTask PushTask { get; set; }

        public string ExtraErrorMessage { get; set; }

        public FIDO2OtpTask FIDO2Task { get; set; }

        public string Otp { get; set; }

        public OtpAction(string message, RemedyProperties remedyProperties) : base(message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
        }

        public void SubmitPin(string pin)
        {
            // A null PIN is stored as an empty string, so Otp is never null after this call.
            Otp = pin ?? "";
            Submit();
        }

        public override string ToString()
        {
            return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
        }

        protected override void SubmitResponse(LiveOtpActionContract contract)
        {
            Log.Trace("[FeedTask: otpAction]");
            SubmitPin(contract.Pin);
        }

        protected override LiveOtpActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: otpAction]");
            return new LiveOtpActionContract(Message, ExtraErrorMessage, Push, FIDO2, ShowSuccessfulCheck);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Only the base ErrorMessage is listed; ExtraErrorMessage travels in the contract
            // instead.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage);
        }

        public override void RemoveErrorMessages()
        {
            // The base clears its own messages first, then the extra error text is cleared as
            // well.
            base.RemoveErrorMessages();
            ExtraErrorMessage = null;
        }

        /// <summary>
        /// Marks each attached task canceled; tasks that are not set are skipped, and the task
        /// references stay in place.
        /// </summary>
        public void StopTask()
        {
            if (PushTask != null)
                PushTask.Canceled = true;

            if (FIDO2Task != null)
                FIDO2Task.Canceled = true;
        }
    }
}
