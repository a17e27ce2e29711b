/*
 * Runs the step where the user enters the controller URL. DefaultActionData fills the field from a
 * URL supplied from outside or from the stored setting. For a stored URL it loads the SPA config
 * from secure storage, migrates an old-format config and appends a short key hint to the displayed
 * URL. HandleInput normalizes the entered text and picks up any one-time CA fingerprint or
 * embedded URL config, then registers the controller. It then saves the URL and SPA config and
 * checks the controller's certificate against any expected fingerprint. The step finishes in
 * TrustCertificate when the certificate still needs approval, otherwise in IdentityProvider.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ControllerUrlLoginHandler : LoginHandler<ControllerUrlLoginAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly LoginData _loginData;
        /// <summary>
        /// A non-empty value takes priority over the stored URL and skips loading the SPA config
        /// from storage.
        /// </summary>
        private readonly string _providedControllerUrl;
        private Uri _storedControllerUrl;
        /// <summary>
        /// Carries the SPA config from DefaultActionData or a parsed URL config into HandleInput,
        /// where it is stored or, if null, cleared from storage.
        /// </summary>
        private SpaConfig _spa;
        /// <summary>
        /// When true, the displayed URL gets no SPA key hint, because the URL already holds its
        /// config or a fingerprint was supplied.
        /// </summary>
        private bool _gotFullUrl;

        public ControllerUrlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager, ISecureStorage secureStorage,
            LoginData loginData, string providedControllerUrl) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _loginData = loginData;
            _providedControllerUrl = providedControllerUrl;
        }

        protected override void DefaultActionData(ControllerUrlLoginAction loginAction)
        {
            if (!string.IsNullOrEmpty(_providedControllerUrl))
            {
                loginAction.ControllerUrlDisplayString = _providedControllerUrl;
                // The SPA config part of a provided URL is discarded here. Only HandleInput parses
                // it.
                loginAction.ControllerUrl = UrlFormatter.NormalizedControllerUrl(loginAction.ControllerUrlDisplayString, out var _);
            }
            else
            {
                _storedControllerUrl = _settingsManager.ControllerUrl;
                // A stored URL that still contains a URL config counts as full, so no hint is
                // added.
                if (HasConfig(_storedControllerUrl))
                {
                    _gotFullUrl = true;
                }
                loginAction.ControllerUrl = _storedControllerUrl;
                loginAction.ControllerUrlDisplayString = UrlFormatter.UserifyControllerUrl(loginAction.ControllerUrl);
            }
            if (loginAction.ControllerUrl != null)
            {
                loginAction.HasSavedUrl = true;
            }
            // The SPA config is read from storage only for a stored URL. A provided URL, or no URL
            // at all, stops here.
            if (!string.IsNullOrEmpty(_providedControllerUrl) || loginAction.ControllerUrl == null)
            {
                return;
            }
            var spaString = _secureStorage.GetSpaConfig();
            if (string.IsNullOrEmpty(spaString))
            {
                return;
            }
            Log.Info("Received a SPA config from storage. Parsing..");
            _spa = SpaUtil.ParseSpa(spaString);
            // If the new-format parse fails, the text is tried as an old-style URL config. If that
            // works, it is saved back in the new format, so the migration runs only once.
            if (_spa == null)
            {
                Log.Info("Trying to parse old style config.");
                _spa = UrlFormatter.ParseUrlConfig(spaString)?.Spa;
                if (_spa != null)
                {
                    Log.Info("Migrating to new SPA config.");
                    SpaUtil.StoreSpa(_secureStorage, _spa);
                }
            }
            if (!_gotFullUrl && _spa != null && loginAction.ControllerUrl != null)
            {
                // Adds a hint such as "/" plus the key's left part plus "...". IsPlaceHolder
                // treats a 7-character value ending in "..." as a placeholder, so submitting the
                // field unchanged keeps the stored SPA config when the left part is four
                // characters.
                loginAction.ControllerUrlDisplayString += $"/{UrlFormatter.GetLeftSpaPart(_spa.Key)}...";
            }
        }

        protected override string AutoLoginText(ControllerUrlLoginAction loginAction)
        {
            return string.Format(DisplayMessages.AutoLoginControllerUrlStatusMessage,
                UrlFormatter.UserifyControllerUrl(loginAction.ControllerUrlDisplayString));
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // allowAutoLogin is ignored. Auto-login is possible whenever a URL is stored or
            // provided.
            return _settingsManager.ControllerUrl != null || !string.IsNullOrEmpty(_providedControllerUrl);
        }

        protected override void RemoveErrorMessages(ControllerUrlLoginAction loginAction)
        {
            loginAction.ControllerErrorMessage = null;
        }

        protected override void HandleInput(ControllerUrlLoginAction loginAction)
        {
            // Clearing resets the stored URL and the related state and shows the form again
            // without contacting the controller.
            if (loginAction.ClearControllerUrl)
            {
                RemoveSpaKeyAndUrlFromUi(loginAction);
                RequestNewInput(loginAction, false);
                return;
            }
            // The normalizer splits any URL config off into spaConfig. A null result means the
            // text is not a usable controller URL.
            var normalizedUrl = UrlFormatter.NormalizedControllerUrl(loginAction.ControllerUrlDisplayString, out var spaConfig);
            string newCertificate;
            if (normalizedUrl == null)
            {
                string errorMessage = DisplayMessages.InvalidControllerUrl;
                // A bare IPv6 address such as ::1 fails normalization, and the error then mentions
                // the missing brackets.
                if (Uri.CheckHostName(loginAction.ControllerUrlDisplayString) == UriHostNameType.IPv6)
                {
                    errorMessage += $" {DisplayMessages.MissingIpV6Brackets}";
                }
                loginAction.ControllerErrorMessage = new ErrorMessage(errorMessage);
                RequestNewInput(loginAction, false);
                return;
            }
            // The one-time fingerprint is used and then set to null, so it applies to this attempt
            // only.
            if (!string.IsNullOrEmpty(ActionCenter.OneTimeCaFingerprint))
            {
                loginAction.CaFingerprint = ActionCenter.OneTimeCaFingerprint;
                ActionCenter.OneTimeCaFingerprint = null;
                _gotFullUrl = true;
            }
            // A URL config that parses replaces the SPA config and the LoginData fields and resets
            // the provider choice. Its CA fingerprint replaces any one-time fingerprint. A config
            // that fails to parse is ignored and the earlier SPA config is kept.
            if (!string.IsNullOrEmpty(spaConfig) && !IsPlaceHolder(spaConfig))
            {
                Log.Info("Received a new URL config from user. Parsing..");
                var urlContract = UrlFormatter.ParseUrlConfig(spaConfig);
                if (urlContract != null)
                {
                    _spa = urlContract.Spa;
                    _loginData.FromUrlConfig(urlContract);
                    _settingsManager.SelectedProvider = null;
                    loginAction.CaFingerprint = urlContract.CaFingerprint;
                }
            }
            Log.Info($"Setting controller URL to '{normalizedUrl}'.");
            // Without an SPA config, the built-in one is used for this controller and the stored
            // config is cleared below.
            var controllerUrl = new ControllerUrl(normalizedUrl, _spa ?? SpaConfig.BuiltIn());
            try
            {
                // If registration fails, nothing is saved, because the URL settings are written
                // only after this call returns.
                _controllerLoginApi.SetNewController(controllerUrl, out newCertificate);
            }
            catch (ErrorMessageException e)
            {
                loginAction.ErrorMessage = e.UiError.GlobalError;
                loginAction.ControllerErrorMessage = e.UiError.LocalError;
                RequestNewInput(loginAction, false);
                return;
            }
            // The URL is saved in the settings, the profile and LoginData before the certificate
            // checks, so it stays saved even if the fingerprint check below fails.
            _settingsManager.ControllerUrl = normalizedUrl;
            ActionCenter.AppSettings.Profile.ControllerUrl = normalizedUrl;
            _loginData.ControllerUrl = controllerUrl;
            if (_spa != null)
            {
                SpaUtil.StoreSpa(_secureStorage, _spa);
            }
            else
            {
                _secureStorage.ClearSpaConfig();
            }
            if (newCertificate != null && !string.IsNullOrEmpty(loginAction.CaFingerprint))
            {
                // URL contained a CA fingerprint. Check against the one received from the controller.
                var currentFingerprint =
                    TrustCertificateLoginHandler.RetrieveCertificateInfo(newCertificate,
                        CertificateInfoType.FingerprintSha256);
                // A match means the certificate the controller sent is the expected CA. It is
                // stored under the URL's host, so the trust prompt is not shown.
                if (currentFingerprint == loginAction.CaFingerprint)
                {
                    Log.Info("It's a clean setup. Trusting the CA certificate provided from the controller.");
                    _secureStorage.StoreCaCertificate(normalizedUrl.Host, newCertificate);
                    // The matching CA is stored here, and clearing newCertificate skips the trust
                    // prompt below.
                    newCertificate = null;
                }
                else
                {
                    // On a mismatch the certificate is not stored and the user stays on this step
                    // with an invalid-certificate error.
                    Log.Warn($"The certificate provided by the controller does not match the CA fingerprint in the URL. Expected: '{loginAction.CaFingerprint}', Received: '{currentFingerprint}'");
                    loginAction.ControllerErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificateError);
                    RequestNewInput(loginAction, false);
                    return;
                }
            }
            // A certificate that secure storage cannot verify goes to the trust step through
            // LoginData.NewCertificate.
            if (newCertificate != null && !_secureStorage.VerifyCertificate(newCertificate))
            {
                _loginData.NewCertificate = newCertificate;
                Finish(LoginState.TrustCertificate);
                return;
            }
            // This point is also reached when the controller returned no new certificate.
            Log.Info("Certificate is already trusted. Moving on..");
            Finish(LoginState.IdentityProvider);
        }

        private static bool IsPlaceHolder(string spaConfig)
        {
            // Matches exactly 4 characters followed by "...", for example "abcd...", which is 7
            // characters in total.
            return spaConfig.Length == 4 + "...".Length
                   && spaConfig.EndsWith("...");
        }

        private static bool HasConfig(Uri controllerUrl)
        {
            return !string.IsNullOrEmpty(UrlFormatter.GetUrlConfig(controllerUrl));
        }

        /// <summary>
        /// Resets ClearControllerUrl so the next submit is not treated as another clear, then
        /// clears the URL, SPA config, fingerprint, provider choice and LoginData.
        /// </summary>
        private void RemoveSpaKeyAndUrlFromUi(ControllerUrlLoginAction loginAction)
        {
            _secureStorage.ClearSpaConfig();
            _spa = null;
            loginAction.HasSavedUrl = false;
            loginAction.ClearControllerUrl = false;
            loginAction.CaFingerprint = null;
            _settingsManager.ControllerUrl = null;
            _settingsManager.SelectedProvider = null;
            ActionCenter.AppSettings.Profile.ControllerUrl = null;
            _loginData.Clear();
        }

        /// <summary>
        /// Cancelling keeps the user on the controller URL step.
        /// </summary>
        protected override void HandleCancel(ControllerUrlLoginAction loginAction)
        {
            Finish(LoginState.ControllerUrl);
        }
    }
}
