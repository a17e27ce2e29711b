/*
 * Looks up the gateway named by the caller and wires up everything needed to drive its control
 * channel. The lookup goes from the token provider's authorization data to the entitlement token
 * for the site, then to that site's gateway entry. That entry supplies the control-channel URL. A
 * ControlChannelFactory is built from the gateway entry and the shared providers held here, and it
 * is handed to a new GatewayLogic together with a fresh backoff timeout.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public GatewayLogicFactory(ITextMessageCommunicationFactory tunCommunicationFactory,
            TimeoutSettings timeoutSettings, ITokenProvider tokenProvider,
            IUntrustedClaimsTokenConsumer untrustedTokenConsumer, ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _certificateProvider = certificateProvider;
        }

        public IGatewayLogic? CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName,
            ClientAppSource clientAppSource)
        {
            // Each Find returns the first match by exact name. A null AuthorizationData or a
            // missing site makes entitlement null, and the null-conditional then makes gatewayInfo
            // null as well.
            var entitlement = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
            var gatewayInfo = entitlement?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            // An unknown site or gateway yields null instead of an exception, so callers must
            // check the result.
            if (gatewayInfo == null)
            {
                return null;
            }

            // The channel speaks the protocol version the caller requests for this gateway.
            var factory = new ControlChannelFactory(protocolVersion, siteName, gatewayName,
                _tunCommunicationFactory, _remedyConsumer,
                _siteStatusProvider,
                _tokenProvider, _certificateProvider,
                _timeoutSettings.ConnectionTimeout,
                gatewayInfo.ControlChannelUrl);
            // The configured ConnectionTimeout goes to the channel factory. The logic's reconnect
            // pacing instead uses the backoff timeout that TimeoutSettings creates here.
            var timeout = TimeoutSettings.CreateBackoffTimeout();
            return new GatewayLogic(siteName, gatewayName, factory, _tokenProvider, _untrustedTokenConsumer,
                clientAppSource,
                timeout);
        }
    }
}
