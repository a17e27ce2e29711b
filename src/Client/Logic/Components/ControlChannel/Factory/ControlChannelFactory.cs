/*
 * Builds a control channel client for one site and gateway. It fetches an entitlement token, turns
 * it into a SPA config through the certificate provider, opens a text-message communication, wraps
 * that in a JSON-RPC worker and starts it. After each successful build the factory keeps the
 * receiver and status provider attached to the new client, disposing the previous pair first. HTTP
 * failures during setup dispose the partly built objects and are rethrown as
 * ControlChannelDisconnectedException with a reason chosen by error type. The second class
 * supplies communications backed by a tun driver channel.
 */
using System;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Communication.JsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _siteName;
        private readonly string _gatewayName;
        /// <summary>
        /// Passed through unchanged to the communication factory on every call.
        /// </summary>
        private readonly int _connectionTimeout;

        public Uri ControlChannelUrl { get; }

        // Receive events, kept so they are not garbage collected and disposed on clean up.
        private ControlChannelReceiver _controlChannelReceiver;
        private ControlChannelStatusProvider _controlChannelStatusProvider;

        public ControlChannelFactory(int apiVersion, string siteName, string gatewayName, ITextMessageCommunicationFactory communicationFactory,
                                     IRemedyConsumer remedyConsumer, ISiteStatusProvider statusProvider, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
                                     int connectionTimeout, Uri controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _statusProvider = statusProvider;
            _tokenProvider = tokenProvider;
            _siteName = siteName;
            _gatewayName = gatewayName;
            ControlChannelUrl = controlChannelUrl;
            _connectionTimeout = connectionTimeout;
            _certificateProvider = certificateProvider;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            Log.Debug($"controlChannelUrl '{ControlChannelUrl}'");

            // The same handler instance is given to both the JSON-RPC worker and the client, which
            // links incoming RPC calls to the client.
            var handler = new ControlChannelClientRpcService();
            ITextMessageCommunication communication = null;
            ControlChannelClient controlChannel = null;
            try
            {
                var token = _tokenProvider.GetEntitlementToken(_siteName);
                var spaConfig = _certificateProvider.GetSpa(token);
                communication = _communicationFactory.CreateTextMessageCommunication(_siteName, ControlChannelUrl, _certificateProvider.CaCertificate, spaConfig, _connectionTimeout, _apiVersion);
                // The worker name is the control channel host followed by " Control Channel", so a
                // host h yields "h Control Channel".
                var textTransmitter = new JsonRpcWorker(handler, communication, ControlChannelUrl.Host + " Control Channel", true);

                controlChannel = new ControlChannelClient(textTransmitter, handler, _apiVersion);

                // Events are received after receiver thread has been started.
                textTransmitter.Start();

                // A second successful call disposes the earlier receiver and status provider
                // before replacing them.
                _controlChannelReceiver?.Dispose();
                // The old pair is disposed only after the new worker has started, so a throw
                // earlier in the try leaves the previous receiver and status provider in place. It
                // is disposed before the new pair is created so that the old event handlers are
                // unsubscribed.
                _controlChannelStatusProvider?.Dispose();
                _controlChannelReceiver = new ControlChannelReceiver(_gatewayName, controlChannel, _remedyConsumer, _tokenProvider);

                // Subscribes to this client's close events, so its disconnect reasons drive the
                // gateway timeout and the site status.
                _controlChannelStatusProvider = new ControlChannelStatusProvider(_siteName, _gatewayName, gatewayLogic, controlChannel, _statusProvider);
                return controlChannel;
            }
            catch (HttpNotAcceptableException ex)
            {
                // Catch clauses are tried in order. HttpNotAcceptableException is checked first
                // and gives ApiIncompatible. HttpInternalServerError or HttpBadGatewayException
                // gives InternalServerError, and any other HttpException gives General.
                DisposeObjects(controlChannel, communication);
                throw new ControlChannelDisconnectedException(DisconnectReason.ApiIncompatible, ex.Message, ex);
            }
            catch (HttpException ex) when (ex is HttpInternalServerError || ex is HttpBadGatewayException)
            {
                DisposeObjects(controlChannel, communication);
                throw new ControlChannelDisconnectedException(DisconnectReason.InternalServerError, ex.Message, ex);
            }
            catch (HttpException ex)
            {
                DisposeObjects(controlChannel, communication);
                throw new ControlChannelDisconnectedException(DisconnectReason.General, ex.Message, ex);
            }
        }

        /// <summary>
        /// Requires at least one successful CreateControlChannelClient call; before that both
        /// fields are null and these calls throw NullReferenceException.
        /// </summary>
        public void CleanUp()
        {
            _controlChannelReceiver.Dispose();
            _controlChannelStatusProvider.Dispose();
        }

        /// <summary>
        /// Only one object is disposed: the client if it was built, otherwise the bare
        /// communication, or nothing if neither exists.
        /// </summary>
        private void DisposeObjects(ControlChannelClient controlChannel, ITextMessageCommunication communication)
        {
            if (controlChannel != null)
            {
                controlChannel.Dispose();
            }
            else
            {
                communication?.Dispose();
            }
        }
    }

    /// <summary>
    /// Create a TunDriverTextCommunication
    /// </summary>
    public class TunDriverTextCommunicationFactory : ITextMessageCommunicationFactory
    {
        private readonly ITunDriverControlChannelCommunication _tunDriverControlChannelTransmitter;

        public TunDriverTextCommunicationFactory(ITunDriverControlChannelCommunication tunDriverControlChannel)
        {
            _tunDriverControlChannelTransmitter = tunDriverControlChannel;
        }

        /// <summary>
        /// Only the id reaches the new TunDriverControlChannel; the url, certificate, SPA, timeout
        /// and version arguments are ignored, and every channel shares the one transmitter given to
        /// the constructor.
        /// </summary>
        public ITextMessageCommunication CreateTextMessageCommunication(string id, Uri url, string validationCertificate, SpaConfig spa, int connectionTimeout, int version)
        {
            return new TunDriverControlChannel(_tunDriverControlChannelTransmitter, id);
        }
    }
}
