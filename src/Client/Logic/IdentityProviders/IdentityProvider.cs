/*
 * Abstract, serializable base for login identity providers. It holds the name, display name,
 * default flag and id, and declares how each kind builds its login contract, login handler,
 * renewal handler and on-boarding cookie key. CreateDefaultProviderFromType maps a provider type
 * string to one of three concrete kinds. Virtual members give no-op or false defaults that
 * subclasses override.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    public abstract class IdentityProvider
    {
        public string Name { get; }
        public string DisplayName { get; }
        public bool Default { get; }
        public Guid ProviderId { get; }

        protected IdentityProvider(string name, string displayName, bool isDefault, Guid providerId)
        {
            Name = name;
            DisplayName = displayName;
            Default = isDefault;
            ProviderId = providerId;
        }

        /// <summary>
        /// Display name when non-empty, else Name; e.g. DisplayName '' and Name 'ldap' give 'ldap'.
        /// </summary>
        public string GetName()
        {
            return !string.IsNullOrEmpty(DisplayName) ? DisplayName : Name;
        }

        public virtual bool RememberMe()
        {
            return false;
        }

        public virtual void CleanUp() { }

        /// <summary>
        /// Matching is done on the lower-cased type, so 'LDAP' and 'ldap' agree; unknown types log
        /// a warning and return null, which callers must handle.
        /// </summary>
        public static IdentityProvider CreateDefaultProviderFromType(string name, string displayName, bool isDefault, string type, string redirectUrl, Guid providerId)
        {
            switch (type.ToLower())
            {
                case "radius":                
                case "localdatabase":
                case "ldap":
                case "credentials":
                    // Four password-style types share CredentialProvider, starting with empty
                    // credentials and remember-me off.
                    return new CredentialProvider(name, displayName, isDefault, providerId, rememberMe: false, credentials: new Tokens.Credentials());
                case "saml":
                    return new SamlProvider(name, displayName, isDefault, providerId, token: null, redirectUrl: redirectUrl);
                // Both certificate types give a provider that has no certificate yet.
                case "ldapcertificate":
                case "certificate":
                    return new CertificateProvider(name, displayName, isDefault, providerId);
                default:
                    Log.Warn("Unimplemented provider: " + type);
                    break;
            }
            return null;
        }

        public abstract void CopySettings(IdentityProvider from);

        public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

        public abstract ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ISecureStorage secureStorage, LoginData loginData);

        public abstract ProviderHandler CreateHandler(IActionCenterProvider actionCenter, ProviderHandlerFactory factory);

        public abstract string CreateDistinguishedOnBoardingCookieKey();

        /// <summary>
        /// False by default; the certificate and SAML providers override it.
        /// </summary>
        public virtual bool RequireUiAction()
        {
            return false;
        }

        /// <summary>
        /// The default ignores the URL; SamlProvider stores it as its new redirect.
        /// </summary>
        public virtual void SeeOther(string url)
        {

        }

        public virtual void DiscardToken()
        {

        }

        public abstract string AuthenticationFailureMessage { get; }

        /// <summary>
        /// The key is Name, a hyphen and the user part, e.g. 'corp' and 'alice' give 'corp-alice'.
        /// </summary>
        protected string CreateDistinguishedOnBoardingCookieKey(string username)
        {
            return Name + "-" + username;
        }
    }
}
