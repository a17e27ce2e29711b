/*
 * Login-side controller operations: switch controller, log in, fetch the entitlement token and
 * onboard with OTP. It also lists or looks up providers and stores or removes the client
 * certificate.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    using System.Collections.Generic;
    using Shared.Client.Logic.Components.UserAction.Types.Otp;
    using Login;
    using Shared.Client.Resources;
    using Ui.Types;
    using Types;
    using Logic.IdentityProviders;

    public interface IControllerLoginApi
    {
        /// <summary>
        /// The new controller's certificate comes back through an out string, which must be
        /// assigned before the method returns.
        /// </summary>
        void SetNewController(ControllerUrl controllerUrl, out string newCertificate);

        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        void RetrieveEntitlementToken(LoginData loginData);

        IOtpSeed InitializeOnBoardingOtpSeed();

        /// <summary>
        /// canceled is passed by ref, so the implementation can both read the caller's variable and
        /// change it.
        /// </summary>
        void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled);

        List<IdentityProvider> GetProviders();

        IdentityProvider FetchIdentityProviderByName(string name);

        IdentityProvider FetchIdentityProviderById(System.Guid id);

        void StoreClientCertificate();

        void RemoveClientCertificate();
    }
}
