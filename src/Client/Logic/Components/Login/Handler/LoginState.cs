/*
 * Login flow states; NeedsProcessing comes first, so it is 0 and the default value.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    public enum LoginState
    {
        NeedsProcessing,
        DisplayName,
        ControllerUrl,
        TrustCertificate,
        IdentityProvider,
        SelectedProvider,
        LoggingIn,
        OnBoardingOtp
    }
}
