/*
 * Identity provider for username and password logins. Its credentials sit in a field marked
 * NonSerialized, so serializing the provider keeps the name, ids and remember-me flag but not the
 * username or password. Login builds a contract from the current Credentials plus device info, and
 * CleanUp drops the credentials. CopySettings carries over only the remember-me choice between
 * providers of this type.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;


namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        /// <summary>
        /// After a round trip through the binary serializer this field is null, so Credentials must
        /// be set again before building a contract or cookie key.
        /// </summary>
        [NonSerialized]
        Credentials _credentials;
        bool _rememberMe;

        public Credentials Credentials
        {
            get
            {
                return _credentials;
            }
            set
            {
                _credentials = value;
            }
        }

        /// <summary>
        /// Remember-me defaults to false here.
        /// </summary>
        public CredentialProvider(string name, string displayName, bool isDefault, Guid providerId, Credentials credentials) : this(name, displayName, isDefault, providerId, false, credentials)
        {
            _credentials = credentials;
        }

        public CredentialProvider(string name, string displayName, bool isDefault, Guid providerId, bool rememberMe, Credentials credentials) : base(name, displayName, isDefault, providerId)
        {
            _rememberMe = rememberMe;
            _credentials = credentials;
        }

        /// <summary>
        /// Requires Credentials to be set; after CleanUp or deserialization it is null.
        /// </summary>
        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            return new LoginContract
            {
                ProviderName = Name,
                Username = Credentials.Username,
                Password = Credentials.Password,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
            };
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCredentialsLoginHandler(actionCenter,
                controllerLoginApi, secureStorage, settingsManager, loginData, this);
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenter, ProviderHandlerFactory factory)
        {
            return new CredentialHandler(this, actionCenter);
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // The key uses the username, e.g. provider 'ldap' with user 'bob' gives 'ldap-bob'.
            return CreateDistinguishedOnBoardingCookieKey(Credentials.Username);
        }

        public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

        public void SetRememberMe(bool value)
        {
            _rememberMe = value;
        }

        public override bool RememberMe()
        {
            return _rememberMe;
        }

        /// <summary>
        /// Drops the credentials but keeps remember-me, so the provider can still be stored with
        /// the user's choice.
        /// </summary>
        public override void CleanUp()
        {
            Credentials = null;
        }

        public override void CopySettings(IdentityProvider from)
        {
            // Only remember-me is copied; credentials stay as they are, and other provider types
            // are ignored.
            if (from is CredentialProvider provider)
            {
                _rememberMe = provider._rememberMe;
            }
        }

        public override string ToString()
        {
            return $"RememberMe: {_rememberMe}, Credentials: {Credentials}";
        }
    }
}
