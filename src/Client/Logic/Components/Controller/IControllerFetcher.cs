/*
 * Collects the calls made to the controller. They get, refresh and upgrade claims tokens,
 * authorize, onboard with OTP, sign VPN certificates, fetch CA certificates, list or look up
 * identity providers and download scripts. Many calls take the current ClaimsToken. The onboarding
 * calls take an IdentityProvider and DeviceInfo instead. The fetcher is IDisposable.
 */
namespace Shared.Client.Logic.Components.Controller
{
    using System;
    using System.Collections.Generic;
    using Contracts;
    using Shared.Client.DeviceClaims.Interfaces;
    using Shared.Client.Logic;
    using Shared.Client.Tokens;
    using UserAction.Types;
    using UserAction.Types.Otp;
    using Logic.IdentityProviders;

    public interface IControllerFetcher : IDisposable
    {
        AuthenticationResponse GetClaimsToken(
            IdentityProvider provider,
            DeviceInfo deviceInfo,
            ClaimsToken claimsToken,
            string onBoardingCookie);

        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

        /// <summary>
        /// untrustedClaimsToken defaults to null, so a caller holding only a ClaimsToken can leave
        /// it out.
        /// </summary>
        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null);

        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        /// <summary>
        /// extraTimeout is optional and defaults to 0; onBoardingRadiusState is passed as a plain
        /// string.
        /// </summary>
        AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0);

        /// <summary>
        /// Both take the current ClaimsToken plus the prompt data the user entered, and return a
        /// ClaimsToken.
        /// </summary>
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);

        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
        string GetCaCertificate();
        /// <summary>
        /// Unlike GetCaCertificate, this call needs a ClaimsToken, matching
        /// ICaCertificateFetcher.GetNextCaCertificate.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken claimsToken);

        List<IdentityProvider> GetProviderNames();
        IdentityProvider GetProviderByName(string name);
        IdentityProvider GetProviderById(Guid id);
        /// <summary>
        /// Accepts the script names as any IEnumerable&lt;string&gt; and returns a List of script
        /// file contracts.
        /// </summary>
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    }
}
