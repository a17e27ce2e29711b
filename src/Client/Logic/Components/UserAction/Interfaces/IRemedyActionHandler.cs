/*
 * Handles remedy prompts. It validates an entered password with an out error, validates an OTP
 * with a ref canceled flag, initializes an OTP seed as a bool plus an out seed, and looks up a
 * provider by Guid.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    using System;
    using Shared.Client.Logic.Components.UserAction.Types.Otp;
    using Types;
    using Ui.Types;
    using Logic.IdentityProviders;

    public interface IRemedyActionHandler
    {
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);

        /// <summary>
        /// The out otpSeed must be assigned on every return path, including when the method returns
        /// false.
        /// </summary>
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

        IdentityProvider FetchIdentityProviderById(Guid id);
    }
}
