/*
 * Builds the secure-storage key for an on-boarding cookie. The key joins the CA certificate's
 * SHA-256 fingerprint, the identity provider's distinguished key and, optionally, the device id. A
 * null result means the provider gives no distinguished key, and ValidateOnBoardingOtp then stores
 * no cookie.
 */
using System;
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo, bool includeDeviceId)
        {
            string distinguishedKey = provider.CreateDistinguishedOnBoardingCookieKey();
            if (string.IsNullOrEmpty(distinguishedKey))
            {
                // OnBoarding not supported, cannot create cookie name.
                return null;
            }

            string key = GetOnBoardingPrefix(caCertificate);
            if (!includeDeviceId)
            {
                return key + "-" + distinguishedKey;
            }
            return key + "-" + distinguishedKey + "-" + deviceInfo.DeviceId;
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            string fingerprint = TrustCertificateLoginHandler.RetrieveCertificateInfo(caCertificate,
                CertificateInfoType.FingerprintSha256);
            // The regex adds a colon after every pair of characters except the last pair, so
            // fingerprint AB12CD becomes ab:12:cd.
            return "onboardingcookie-" + Regex.Replace(fingerprint.ToLower(), "(..(?!$))", "$1:");
        }
    }
}
