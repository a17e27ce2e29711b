/*
 * Runs the certificate step of the login flow: CheckPrerequisites loads the authentication
 * certificates from secure storage, DefaultActionData fills the prompt with them and a preselected
 * entry, and HandleInput stores the user's choice on the certificate provider and attempts the
 * login. The certificate list is cached in a field by CheckPrerequisites, so that call must come
 * before DefaultActionData. Each outcome either ends the handler through Finish with the next
 * login state, or asks again through RequestNewInput with an error attached to the action. A
 * prerequisite failure sends the flow back to identity provider selection.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private List<SecureCertificate> _certificates;
        
        /// <summary>
        /// When CheckPrerequisites throws, the login flow moves to this state, which returns the
        /// user to identity provider selection.
        /// </summary>
        public override LoginState StateToFixPrerequisites => LoginState.IdentityProvider;

        public ConnectCertificateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi,
            CertificateProvider provider, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) : base(actionCenter, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Service mode always allows auto login; otherwise both the caller's flag and the
            // provider's remember-me setting must be true.
            return _settingsManager.IsService || (allowAutoLogin && _provider.RememberMe());
        }
        protected override string AutoLoginText(CertificateLoginAction action)
        {
            // A null selection and a certificate with a null or empty name both get the generic
            // message instead of the formatted one.
            if (String.IsNullOrEmpty(action.SelectedCertificate?.Name))
            {
                return DisplayMessages.AutoLoginCertificateNonameStatusMessage;
            }
            else
            {
                return string.Format(DisplayMessages.AutoLoginCertificateStatusMessage,
                    action.SelectedCertificate.Name);
            }
        }

        public override void CheckPrerequisites()
        {
            try
            {
                _certificates = _secureStorage.FetchAuthenticationCertificates();
                // An empty store becomes an error message, so the prompt is never shown with an
                // empty list.
                if (_certificates.Count == 0)
                {
                    throw new ErrorMessageException(DisplayMessages.CertificateNotFound, false);
                }
                Log.Info($"Certificates found in the system: {_certificates.ToArrayString()}");
            }
            catch (NotImplementedException)
            {
                // A NotImplementedException from secure storage is reported as the not-supported
                // message, so the caller sees an ErrorMessageException in both failure cases.
                throw new ErrorMessageException(DisplayMessages.CertificateNotSupported, false);
            }
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.Certificates = _certificates;
            // Preselection first matches the certificate already on the provider by name, then
            // falls back to the preferred name from settings. For example, if the provider has
            // none and settings holds "A", the stored certificate named "A" is selected, or null
            // if no name matches.
            action.SelectedCertificate = _certificates.Find(cert => cert.Name == _provider.SecureCertificate?.Name);
            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            if (action.SelectedCertificate == null && !string.IsNullOrEmpty(preferredCertificate))
            {
                action.SelectedCertificate = _certificates.Find(cert => cert.Name == preferredCertificate);
            }
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider?.DisplayName;
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            Finish(LoginState.IdentityProvider);
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            // The selection is written to the provider before the null check, so a null choice
            // also clears the provider's certificate.
            _provider.SecureCertificate = action.SelectedCertificate;

            if (_provider.SecureCertificate == null)
            {
                Log.Info($"No authentication certificate found.");
                action.ErrorMessage = new ErrorMessage($"No authentication certificate found.");
                RequestNewInput(action, false);
            }
            else
            {
                try
                {
                    // Login throws on failure, so the provider is saved as the selected one only
                    // after a successful call.
                    Login();
                    _settingsManager.SetSelectedProvider(_provider);
                    Finish(LoginState.LoggingIn);
                }
                catch (OnBoardingOtpException e)
                {
                    LoginData.OnBoardingOtpMessage = e.OtpMessage;
                    _settingsManager.SetSelectedProvider(_provider);
                    // The nested try is needed because the outer ErrorMessageException handler
                    // does not catch exceptions raised inside this catch block. A seed failure
                    // keeps the user on the certificate prompt and shows the error.
                    try
                    {
                        LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                        Finish(LoginState.OnBoardingOtp);
                    }
                    catch (ErrorMessageException onBoardingError)
                    {
                        action.ErrorMessage = onBoardingError.UiError.IfGlobalOtherwiseLocalError();
                        RequestNewInput(action, false);
                    }
                }
                catch (ErrorMessageException e)
                {
                    // Any other login error keeps the user on the prompt with the error attached.
                    action.ErrorMessage = e.UiError.IfGlobalOtherwiseLocalError();
                    RequestNewInput(action, false);
                }
            }
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
