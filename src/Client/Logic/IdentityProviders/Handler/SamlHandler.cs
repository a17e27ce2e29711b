/*
 * Renews a SAML token by starting a local HTTP listener on a fixed port and opening the browser at
 * the provider's redirect URL; when a form post with the SAML response arrives, the token is
 * stored on the provider, done runs and the listener is disposed. With UI, a RenewSamlTokenAction
 * is posted first and listening starts only when the user responds; without UI, listening starts
 * at once. One listener is kept in _samlListener and is disposed by the token callback, CleanUp,
 * CleanTokenRenewal or a new UI attempt. Redirect URLs that are not absolute http or https are
 * refused before anything starts.
 */
using System;
using System.Net.Sockets;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class SamlHandler : ProviderHandler
    {
        readonly IActionCenterProvider _actionCenter;
        /// <summary>
        /// Fixed local port the listener binds to; failures to start on it are caught as
        /// SocketException in ListenToken.
        /// </summary>
        const int SamlPort = 29001;
        /// <summary>
        /// Set only after Start succeeds, so it holds a running listener or null.
        /// </summary>
        HttpServer _samlListener;
        IUserAction _action;

        public SamlHandler(SamlProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public override void CleanUp()
        {
            _actionCenter.RemoveRequest(_action, false);
            CleanUpSamlListener();            
        }        

        public override void CleanTokenRenewal()
        {
            CleanUpSamlListener();
        }

        void CleanUpSamlListener()
        {
            _samlListener?.Dispose();
            _samlListener = null;
        }

        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            if(!(Provider is SamlProvider samlProvider))
            {
                done();
                return;
            }
            if (!Uri.TryCreate(samlProvider.RedirectUrl, UriKind.Absolute, out Uri redirectUri) || !(redirectUri.Scheme == Uri.UriSchemeHttp || redirectUri.Scheme == Uri.UriSchemeHttps))
            {
                Log.Error($"SAML provider has redirected to a non-http string. Cancelling. Url: {samlProvider.RedirectUrl}");
                done();
                return;
            }
            if (useUi)
            {
                RenewTokenWithUi(samlProvider, done, timeLeft);
            }
            else
            {
                ListenToken(samlProvider, done);
            }
        }

        void RenewTokenWithUi(SamlProvider samlProvider, Action done, int timeLeft)
        {
            _action = new RenewSamlTokenAction(Provider.Name, timeLeft);
            _action.OnUserInput += () =>
            {
                // A listener left from an earlier attempt is disposed before a new one is started
                // on the same port.
                if (_samlListener != null)
                {
                    CleanUpSamlListener();
                }
                try
                {
                    ListenToken(samlProvider, done);
                    // Cleared only when listening started without throwing; an
                    // ErrorMessageException becomes the action's error instead.
                    _action.ErrorMessage = null;
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML token renewal failed '{e.Message}'");
                    _action.ErrorMessage = e.UiError.IfGlobalOtherwiseLocalError();
                }
                // Either way the action is reposted with processing off.
                _action.Processing = false;
                _actionCenter.RequestNewInput(_action);
            };
            _actionCenter.RequestNewInput(_action);
        }

        public override void DisplayErrorMessage(ErrorMessage error)
        {
            if (_action == null)
            {
                return;
            }
            _action.ErrorMessage = error;
            _action.Processing = false;
            _actionCenter.RequestNewInput(_action);
        }

        protected virtual void ListenToken(SamlProvider provider, Action done)
        {
            Log.Info("Starting HTTP Server to receive SAML token.");
            var samlService = new SamlService();
            samlService.OnSamlTokenReceived += (token) =>
            {
                if (_action != null)
                {
                    // Marks a posted UI action as processing once the token has arrived.
                    _action.Processing = true;
                    _actionCenter.RequestNewInput(_action);
                }
                Log.Info("Received SAML token. Will send it to controller.");
                // Only the SAMLResponse field is kept; SamlProvider sends it as SAMLResponse in
                // the login contract.
                provider.Token = token.SAMLResponse;                
                done();
                // The listener is disposed after done, from inside its own token callback.
                CleanUpSamlListener();
            };
            var samlListener = RestServerFactory.CreateWwwFormRestServer(SamlPort, samlService);
            try
            {
                samlListener.Start();                
                _samlListener = samlListener;                
            }
            catch (SocketException ex)
            {
                Log.Error($"SamlListener returned exception on start {ex}, cleaning saml listeners");
                // The failed listener was never stored, so it is disposed here directly; done
                // still runs so the caller is not left waiting.
                samlListener?.Dispose();
                CleanUpSamlListener();
                done();
                return;
            }
            Log.Info($"Starting the browser to {provider.RedirectUrl}.");

            // The browser is opened only after the listener is running, so the posted response has
            // a listener to reach.
            OpenBrowserAndNavigate(provider.RedirectUrl);            
        }

        public override IUserAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(Provider.Name, message, remedyProperties);
        }        

        /// <summary>
        /// Reopens the browser only; no listener is started, so the token is received only if one
        /// from ListenToken is still running.
        /// </summary>
        public void Retry(SamlProvider provider)
        {
            OpenBrowserAndNavigate(provider.RedirectUrl);
        }

        /// <summary>
        /// Virtual, like ListenToken, so a subclass can replace the browser step.
        /// </summary>
        protected virtual void OpenBrowserAndNavigate(string url)
        {
            ProcessExecution.OpenUrl(url);
        }
    }
}
