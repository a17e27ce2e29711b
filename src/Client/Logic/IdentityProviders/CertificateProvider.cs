/*
 * Identity provider backed by a SecureCertificate. Login proves the certificate is held by signing
 * the certificate's UTC time bytes and sending that time, the signature and the DER certificate,
 * all Base64-encoded, in the login contract. Whether the UI must act depends on the certificate's
 * RequiresPin flag, which SetRememberMe inverts, while RememberMe itself always reports false.
 * Unlike the credentials in CredentialProvider, the certificate property is not marked
 * NonSerialized, and the serializer's binder accepts the SecureCertificate type.
 */
using System;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    public class CertificateProvider : IdentityProvider, IRememberMe
    {
        /// <summary>
        /// Null until a certificate is chosen; with null, CreateSignedData throws, RequireUiAction
        /// returns true and SetRememberMe does nothing.
        /// </summary>
        public SecureCertificate SecureCertificate { get; set; }

        public CertificateProvider(string name, string displayName, bool isDefault, Guid providerId) :
            base(name, displayName, isDefault, providerId)
        { }

        /// <summary>
        /// Only a CertificateProvider source is used; any other provider type leaves this one
        /// unchanged.
        /// </summary>
        public override void CopySettings(IdentityProvider other)
        {
            if (other is CertificateProvider newerProvider)
            {

                SecureCertificate = newerProvider.SecureCertificate;
            }
        }

        /// <summary>
        /// Throws CryptographicException with the certificate sign-error display message when no
        /// certificate is set or when signing returns null.
        /// </summary>
        public SignedData CreateSignedData()
        {
            if (SecureCertificate == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }
            // The same time bytes are Base64-encoded as Data and also signed, so the Signature
            // field covers exactly what the Data field holds.
            var utcTime = SecureCertificate.GetUtcTime();
            var timeBase64 = Convert.ToBase64String(utcTime);
            var signature = SecureCertificate.SignData(utcTime);
            if(signature == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }
            var signatureBase64 = Convert.ToBase64String(signature);
            // The certificate itself travels with the signature, as Base64 of its DER bytes.
            var certificateBase64 = Convert.ToBase64String(SecureCertificate.FetchDer());

            return new SignedData { Data = timeBase64, Certificate = certificateBase64, Signature = signatureBase64 };
        }

        /// <summary>
        /// Calls CreateSignedData on each call, so every contract is signed anew; signing failures
        /// reach the caller as CryptographicException.
        /// </summary>
        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            var signedData = CreateSignedData();
            return new LoginContract
            {
                ProviderName = Name,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
                SignedData = signedData
            };
        }

        public override bool RequireUiAction()
        {
            // With no certificate the answer is true, so the UI is asked to act; otherwise it
            // follows the certificate's RequiresPin.
            return SecureCertificate?.RequiresPin ?? true;
        }

        /// <summary>
        /// Always false here; remembering is expressed only through the certificate's RequiresPin
        /// flag.
        /// </summary>
        public override bool RememberMe()
        {
            return false;
        }

        public void SetRememberMe(bool value)
        {
            if(SecureCertificate == null)
            {
                return;
            }
            // Remember true clears RequiresPin, so RequireUiAction then returns false and no
            // prompt is asked for.
            SecureCertificate.RequiresPin = !value;
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // The key uses the certificate name as the user part, so a certificate must be set
            // before this is called.
            return CreateDistinguishedOnBoardingCookieKey(SecureCertificate.Name);
        }

        public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;
        /// <summary>
        /// The factory argument is not used; the handler is built directly.
        /// </summary>
        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenter, ProviderHandlerFactory factory)
        {
            return new CertificateHandler(this, actionCenter);
        }

        public override ILoginHandler CreateLoginHandler(
            IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData)
        {
            return new ConnectCertificateLoginHandler(
                actionCenter, controllerLoginApi, this, settingsManager, secureStorage, loginData);
        }

        public override string ToString()
        {
            // Null-safe: without a certificate only the prefix is printed.
            return "Certificate: " + SecureCertificate?.Name;
        }
    }
}
