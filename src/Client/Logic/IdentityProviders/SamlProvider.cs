/*
 * Identity provider for SAML logins. It holds the Base64 SAML response received during renewal as
 * Token, and the URL the browser is sent to as RedirectUrl, which SeeOther can replace. Login
 * sends the token as SAMLResponse, and the on-boarding cookie key is built from the NameID found
 * by decoding the token. A UI action is always required and remember-me is always off.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    public class SamlProvider : IdentityProvider
    {
        /// <summary>
        /// Null until a response is received; CleanUp and DiscardToken clear it.
        /// </summary>
        public string Token { get; set; }
        public string RedirectUrl { get; private set; }

        public SamlProvider(string name, string displayName, bool isDefault, Guid providerId, string token, string redirectUrl) : base(name, displayName, isDefault, providerId)
        {
            Token = token;
            RedirectUrl = redirectUrl;
        }

        public override bool RememberMe()
        {
            return false;
        }

        public override void CleanUp()
        {
            Token = null;
        }

        public override bool RequireUiAction()
        {
            return true;
        }

        public override void SeeOther(string url)
        {
            RedirectUrl = url;
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            return new LoginContract
            {
                ProviderName = Name,
                SAMLResponse = Token,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName
            };
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectSamlLoginHandler(actionCenter,
                controllerLoginApi, providerHandlerFactory, loginData, this);
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenter, ProviderHandlerFactory factory)
        {
            // Goes through the factory so that a replaced CreateSamlHandler is used.
            return factory.CreateSamlHandler(this, actionCenter);
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // No token yet means no key: null is returned.
            if (Token == null)
            {
                return null;
            }
            // The token must be valid Base64, otherwise Convert throws FormatException.
            var buffer = Convert.FromBase64String(Token);
            var text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            // Matches NameID with or without a namespace prefix and attributes, e.g. '<saml:NameID
            // Format="x">alice</saml:NameID>' gives 'alice', and the key becomes Name + '-alice'.
            var match = Regex.Match(text, "<(?:.*:)?NameID(?:\\s.*)?>(.+?)<\\/(?:.*:)?NameID>");

            if (!match.Success)
            {
                // A decoded token without a NameID throws rather than returning null.
                throw new ArgumentException("Missing NameID in SAML token");
            }

            var samlUsername = match.Groups[1].Value;
            return CreateDistinguishedOnBoardingCookieKey(samlUsername);
        }

        public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

        /// <summary>
        /// Nothing is carried over between SAML providers.
        /// </summary>
        public override void CopySettings(IdentityProvider from)
        {
        }

        public override void DiscardToken()
        {
            Token = null;
        }

        public override string ToString()
        {
            return "RedirectUrl: " + (RedirectUrl ?? "#Unknown#");
        }
    }
}
