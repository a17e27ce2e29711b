/*
 * Asks the user whether to trust a controller certificate, showing its subject and SHA-256
 * fingerprint read through the OpenSSL shim. Accepting stores the certificate for the controller
 * host and moves on to identity provider selection. Going back or cancelling returns to the
 * controller URL step. Any other input shows an error and asks again.
 */
using System.Text.RegularExpressions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Openssl;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class TrustCertificateLoginHandler : LoginHandler<TrustCertificateAction>
    {
        private readonly ISecureStorage _secureStorage;

        private readonly string _certificate;
        private readonly System.Uri _controllerUrl;

        public TrustCertificateLoginHandler(IActionCenterProvider actionCenter, ISecureStorage secureStorage, LoginData loginData)
            : base(actionCenter)
        {
            _secureStorage = secureStorage;
            // Taken from the login data once, and both displayed and stored from this copy.
            _certificate = loginData.NewCertificate;
            _controllerUrl = loginData.ControllerUrl.Url;
        }

        protected override void DefaultActionData(TrustCertificateAction action)
        {
            action.ControllerUrl = _controllerUrl;
            var certificateName = RetrieveCertificateInfo(_certificate, CertificateInfoType.Subject);
            action.CertificateName = certificateName;

            var fingerprint = RetrieveCertificateInfo(_certificate, CertificateInfoType.FingerprintSha256);
            // Lowercases the fingerprint and inserts a colon after every pair except the last. For
            // example, "AB12CD" becomes "ab:12:cd", and an odd-length "abc" becomes "ab:c".
            action.CertificateFingerprint = Regex.Replace(fingerprint.ToLower(), "(..(?!$))", "$1:");
        }

        /// <summary>
        /// Auto login is offered only when the login data carried a certificate. allowAutoLogin is
        /// ignored here.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return _certificate != null;
        }

        protected override string AutoLoginText(TrustCertificateAction action)
        {
            return string.Format(DisplayMessages.AutoLoginCertificateStatusMessage, action.CertificateName);
        }

        protected override void RemoveErrorMessages(TrustCertificateAction action) {}

        protected override void HandleInput(TrustCertificateAction action)
        {
            // Checked before TrustCertificate, so going back wins even if trust was also set.
            if (action.GotoControllerUrl)
            {
                Finish(LoginState.ControllerUrl);
                return;
            }

            if (action.TrustCertificate)
            {
                Log.Info("Certificate accepted. Storing it.");
                // Only the host of the controller URL is passed, so scheme, port and path play no
                // part in where the certificate is stored.
                _secureStorage.StoreCaCertificate(action.ControllerUrl.Host, _certificate);
                Finish(LoginState.IdentityProvider);
                return;
            }

            // Neither flag was set, so the step repeats with an error instead of finishing.
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateNotAcceptedError);
            RequestNewInput(action);
        }

        protected override void HandleCancel(TrustCertificateAction action)
        {
            Finish(LoginState.ControllerUrl);
        }

        /// <summary>
        /// The enum is cast to int for the native call, and the returned string is used as is.
        /// DefaultActionData calls ToLower on the fingerprint result, so a null return there would
        /// throw.
        /// </summary>
        public static string RetrieveCertificateInfo(string caCert, CertificateInfoType type)
        {
            return OpenSslWrapper.shim_get_certificate_info(caCert, (int)type);
        }
    }
}
