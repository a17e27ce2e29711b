/*
 * Drives the one-time-password enrolment screen during onboarding. The caller fills the seed
 * fields (secret, barcode, auth URL) and the mode flags for push and FIDO2, and
 * CreateLoginContract copies them into the contract. When the interface answers, only the entered
 * Otp is read back, which is then submitted through SubmitWithLinks with the contract's navigation
 * flags. A service-driven response throws, as the base OnboardingLoginAction dictates.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OnBoardingOtpAction : OnboardingLoginAction<LiveOnBoardingOtpContract>
    {
        /// <summary>
        /// The on-boarding message; the contract carries it to the interface.
        /// </summary>
        public string Message { get; set; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpAuthUrl { get; set; }

        public bool Push { get; set; }

        public bool FIDO2 { get; set; }

        public bool IsFIDO2RegistrationFlow { get; set; }

        public ErrorMessage PinErrorMessage { get; set; }

        public bool WaitingPush { get; set; }

        public string ExtraErrorMessage { get; set; }

        public string Otp { get; set; }

        protected override void SubmitResponse(LiveOnBoardingOtpContract contract)
        {
            Otp = contract.Otp;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        /// <summary>
        /// Combines the general error with the PIN error; ExtraErrorMessage is sent separately as
        /// the contract's ExtraMessage.
        /// </summary>
        public override List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, PinErrorMessage);
        }

        protected override LiveOnBoardingOtpContract CreateLoginContract()
        {
            Log.Debug("[Contract: onBoardingOtpAction]");
            // The PinErrorMessage text is copied only when HasError reports one; otherwise null
            // goes out.
            return new LiveOnBoardingOtpContract(Message, Secret, Barcode, OtpAuthUrl)
            {
                PinErrorMessage = ErrorMessage.HasError(PinErrorMessage) ? PinErrorMessage.Message : null,
                ExtraMessage = ExtraErrorMessage,
                Otp = Otp,
                Push = Push,
                FIDO2 = FIDO2,
                IsFIDO2RegistrationFlow = IsFIDO2RegistrationFlow,
                WaitingPush = WaitingPush
            };
        }
    }
}
