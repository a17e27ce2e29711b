/*
 * Picks the text shown for a rejected OTP. A non-global error gives InternalError whatever the
 * seed type. A global error gives AdditionalAuthenticationFailed for push or FIDO2 and InvalidOtp
 * otherwise.
 */
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isGlobal)
        {
            string template = DisplayMessages.InvalidOtp;
            if (!isGlobal)
            {
                template = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                template = DisplayMessages.AdditionalAuthenticationFailed;
            }
            return template;
        }
    }
}
