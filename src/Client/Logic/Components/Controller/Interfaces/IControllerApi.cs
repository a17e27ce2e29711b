/*
 * Higher-level controller operations: list the providers for a ControllerUrl and look providers up
 * by name or Guid. It also updates the claims token, the entitlement tokens and the VPN
 * certificate, and validates a password entry.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    using System.Collections.Generic;
    using Shared.Client.DeviceClaims.Interfaces;
    using Shared.Client.Tokens;
    using Ui.Types;
    using UserAction.Types;
    using UserAction.Types.Otp;
    using Types;
    using Logic.IdentityProviders;


    public interface IControllerApi
    {
        List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl);

        IdentityProvider FetchIdentityProviderByName(string name);

        IdentityProvider FetchIdentityProviderById(System.Guid id);

        PostAuthenticationResponse UpdateClaimsToken(
            DeviceInfo deviceInfo,
            IdentityProvider provider);

        AuthorizationData UpdateEntitlementTokens();

        bool UpdateVpnCertificate(ControllerUrl controllerUrl);

        /// <summary>
        /// Returns a bool with an out ErrorMessage; C# requires every implementation to assign
        /// errorMessage on every return path.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
    }
}
