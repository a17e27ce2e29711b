/*
 * Lets the user pick the identity provider to sign in with. CheckPrerequisites loads the
 * controller's provider list into _providers, which DefaultActionData and FindProvider read; until
 * it runs, the list is null and lookups go straight to the controller. DefaultActionData publishes
 * the list to the profile and the action and preselects a provider. A provider named in the login
 * data is taken at once and finishes the handler. HandleInput resolves the typed name or the list
 * choice, saves it as the stored selection and completes with the SelectedProvider state; cancel
 * returns to the ControllerUrl state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Openssl.Exceptions;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
	public class IdentityProviderLoginHandler : LoginHandler<IdentityProviderLoginAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Filled by CheckPrerequisites and null until then, which FindProvider tolerates by asking
        /// the controller directly.
        /// </summary>
        private List<IdentityProvider> _providers;
        /// <summary>
        /// Provider saved by an earlier selection and read once at construction; it takes part in
        /// preselection and supplies the settings copied into a newly chosen provider.
        /// </summary>
        private readonly IdentityProvider _storedProvider;
        /// <summary>
        /// Preferred provider name from settings, resolved later in DefaultActionData; a non-empty
        /// value alone is enough for CanAutoLogin.
        /// </summary>
        private readonly string _preferredProvider;
        private readonly LoginData _loginData;

        /// <summary>
        /// Creates a fresh action and delegates to the full constructor.
        /// </summary>
        public IdentityProviderLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager, LoginData loginData) : this(new IdentityProviderLoginAction(), actionCenter, controllerLoginApi, settingsManager, loginData)
        {
        }

        public IdentityProviderLoginHandler(IdentityProviderLoginAction loginAction, IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager, LoginData loginData) : base(loginAction, actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _preferredProvider = _settingsManager.PreferredProvider;
            _storedProvider = IDefaultsManager_SelectedProvider.GetSelectedProvider(_settingsManager);
            _loginData = loginData;
        }

        public override void CheckPrerequisites()
        {
            // Each known controller failure is logged with the controller URL and cause, then
            // rethrown as an ErrorMessageException carrying a display message; the certificate
            // case passes an extra true argument.
            try
            {
                _providers = _controllerLoginApi.GetProviders();
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_loginData.ControllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller {_loginData.ControllerUrl} was not accepted. Details: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving providers from controller '{_loginData.ControllerUrl}' has failed. Details: {ex.Message}");
                // I/O failures show the exception's own text instead of a fixed display message.
                throw new ErrorMessageException(ex.Message);
            }
            // Reached only after a successful fetch, since every catch above rethrows.
            SetProviderDefaultOptions(_providers);
        }

        /// <summary>
        /// Applies the default remember-me setting to each provider that implements IRememberMe and
        /// skips the others; a null list is treated as empty.
        /// </summary>
        private void SetProviderDefaultOptions(List<IdentityProvider> providers)
        {
            // set rememberMe option for providers that support it
            foreach (var defaultProvider in providers ?? new List<IdentityProvider>())
            {
                (defaultProvider as IRememberMe)?.SetRememberMe(_settingsManager.DefaultRememberMe);
            }
        }

        protected override void DefaultActionData(IdentityProviderLoginAction loginAction)
        {
            ActionCenter.AppSettings.Profile.Providers = _providers;
            loginAction.Providers = _providers;

            loginAction.ControllerUrl = _loginData.ControllerUrl.Url;

            // A provider name carried in the login data takes priority. If it resolves, the
            // handler finishes immediately with it and no list preselection happens; if it doesn't
            // resolve, selection falls through to the stored and preferred providers.
            if (_loginData.IdentityProviderName != null)
            {
                var provider = FindProvider(_loginData.IdentityProviderName);
                if (provider != null)
                {
                    HandleProfileProvider(loginAction, provider);
                    return;
                }
            }

            IdentityProvider storedProvider = null;
            if (_storedProvider != null)
            {
                // first, search selected provider by name
                // if name does not match, it search by DisplayName
                storedProvider = FindProvider(_storedProvider.Name) ?? FindProvider(_storedProvider.DisplayName);
            }
            var storedProviderExists = storedProvider != null;

            var preferredProvider = FindProvider(_preferredProvider);
            var preferredProviderExists = preferredProvider != null;

            // Preferred wins when it exists and either the app runs as a service or no stored
            // provider was found; otherwise stored, else nothing. Example: preferred A and stored
            // B both found with IsService false gives B, and with IsService true gives A; if B is
            // not found, A.
            if ((preferredProviderExists && _settingsManager.IsService) || (preferredProviderExists && !storedProviderExists))
            {
                loginAction.SelectListProvider = preferredProvider;
            }
            else if (storedProviderExists)
            {
                loginAction.SelectListProvider = storedProvider;
            }
            else
            {
                loginAction.SelectListProvider = null;
            }

            // Mirrors the preselection into the profile so it matches what the action shows.
            ActionCenter.AppSettings.Profile.SelectedProvider = loginAction.SelectListProvider;
        }

        protected override string AutoLoginText(IdentityProviderLoginAction loginAction)
        {
            return DisplayMessages.AutoLoginIdpStatusMessage;
        }

        /// <summary>
        /// allowAutoLogin is ignored; auto login is attempted whenever there is a stored provider
        /// or a non-empty preferred name, even if neither resolves later.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return _storedProvider != null || !string.IsNullOrEmpty(_preferredProvider);
        }

        /// <summary>
        /// No handler-specific error fields to clear; the base already resets ErrorMessage.
        /// </summary>
        protected override void RemoveErrorMessages(IdentityProviderLoginAction loginAction)
        {
        }

        protected override void HandleInput(IdentityProviderLoginAction loginAction)
        {
            IdentityProvider selectedProvider;
            try
            {
                // A typed name takes precedence over the list selection; FindProvider may call the
                // controller, so the lookup is guarded.
                selectedProvider = (!string.IsNullOrEmpty(loginAction.SelectedProviderName))
                    ? FindProvider(loginAction.SelectedProviderName)
                    : loginAction.SelectListProvider;
            }
            catch (Exception e)
            {
                // Any lookup failure is reported as an internal error and input is requested again
                // instead of propagating.
                Log.Error("Validating identity provider '" + loginAction.SelectedProviderName + "' has failed. Reason: " + e.Message);
                loginAction.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(loginAction);
                return;
            }

            if (selectedProvider == null)
            {
                // An empty name with no list selection just asks again without an error; a typed
                // name that resolves to nothing sets a validation error.
                if (string.IsNullOrEmpty(loginAction.SelectedProviderName))
                {
                    RequestNewInput(loginAction);
                }
                else
                {
                    Log.Info("Provider '" + loginAction.SelectedProviderName + "' could not be found.");
                    loginAction.ValidationError = DisplayMessages.InvalidIdentityProvider;
                    RequestNewInput(loginAction);
                }
            }
            else
            {
                // store last used provider data as default
                loginAction.SelectListProvider = selectedProvider;
                // Carries settings from the previously stored provider into the chosen one before
                // it is saved as the new stored selection.
                selectedProvider.CopySettings(_storedProvider);
                _loginData.IdentityProvider = selectedProvider;
                IDefaultsManager_SelectedProvider.SetSelectedProvider(_settingsManager, selectedProvider);
                ActionCenter.IdentityProviderName = selectedProvider.DisplayName;

                Log.Info("Provider '" + selectedProvider.DisplayName + "' selected.");
                Finish(selectedProvider);
            }
        }

        /// <summary>
        /// Same saving steps as a successful HandleInput. It also clears the login-data name so a
        /// later DefaultActionData call uses normal preselection, and it sets GotoAuthentication so
        /// the base Start returns the already completed task without waiting for input.
        /// </summary>
        private void HandleProfileProvider(IdentityProviderLoginAction loginAction, IdentityProvider provider)
        {
            loginAction.SelectListProvider = provider;
            provider.CopySettings(_storedProvider);
            _loginData.IdentityProvider = provider;
            IDefaultsManager_SelectedProvider.SetSelectedProvider(_settingsManager, provider);
            ActionCenter.IdentityProviderName = provider.DisplayName;

            _loginData.IdentityProviderName = null;

            loginAction.GotoAuthentication = true;

            Log.Info("Provider '" + provider.DisplayName + "' selected from LoginProfile.");
            Finish(provider);
        }

        /// <summary>
        /// Returns null for a null or blank name. Otherwise it searches the cached list by any of a
        /// provider's names and, on a miss, asks the controller by name, so a provider absent from
        /// the list can still be found; controller errors propagate to the caller.
        /// </summary>
        private IdentityProvider FindProvider(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var foundProvider = _providers?.GetProviderFromAnyName(name);

            return foundProvider ?? _controllerLoginApi.FetchIdentityProviderByName(name);
        }

        protected override void HandleCancel(IdentityProviderLoginAction loginAction)
        {
            // Cancel leads back to the ControllerUrl step.
            Finish(LoginState.ControllerUrl);
        }

        /// <summary>
        /// Publishes the list and the chosen provider to the profile, then completes the handler
        /// with the SelectedProvider state through the base Finish.
        /// </summary>
        private void Finish(IdentityProvider selectedProvider)
        {
            ActionCenter.AppSettings.Profile.Providers = _providers;
            ActionCenter.AppSettings.Profile.SelectedProvider = selectedProvider;
            Finish(LoginState.SelectedProvider);
        }
    }
}
