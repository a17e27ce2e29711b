/*
 * Reacts to site connectivity events and control channel closures by adjusting the gateway's
 * reconnect and timeout behavior. The constructor subscribes three handlers to the site status
 * provider and the control channel events, and Dispose removes the same three. Each instance must
 * therefore be disposed before it is replaced, or its handlers keep firing. Site events are
 * filtered to this instance's site id, while control channel closures are acted on without any
 * site check.
 */
using System;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Handles errors reported by control channel, and also updates global status/Gateway timeout
    /// based on information from control channel.
    /// </summary>
    public class ControlChannelStatusProvider : IDisposable
    {
        private readonly IGatewayLogic _gatewayLogic;
        private readonly IControlChannelEvents _controlChannelEvents;
        private readonly string _siteId;
        private readonly string _gatewayId;
        private readonly ISiteStatusProvider _siteStatusProvider;

        /// <summary>
        /// Buffer handed to AddTimeoutBuffer when the channel closes with an internal server error
        /// or a general reason.
        /// </summary>
        const int TimeoutOnError = 30;

        public ControlChannelStatusProvider(string siteId, string gatewayId, IGatewayLogic gatewayLogic,
                                            IControlChannelEvents controlChannelEvents, ISiteStatusProvider siteStatusProvider)
        {
            _siteId = siteId;
            _gatewayId = gatewayId;
            _gatewayLogic = gatewayLogic;
            _controlChannelEvents = controlChannelEvents;
            _siteStatusProvider = siteStatusProvider;

            // These subscriptions must stay matched one for one with the unsubscriptions in
            // Dispose.
            _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected += HandleSiteConnected;
            controlChannelEvents.OnControlChannelClosed += HandleControlChannelDisconnected;
        }

        public void Dispose()
        {
            _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected -= HandleSiteConnected;
            _controlChannelEvents.OnControlChannelClosed -= HandleControlChannelDisconnected;
        }

        private void HandleSiteDisconnected(string siteId)
        {
            // The site status provider raises events for any site id; only a match with this
            // instance's site forces a gateway reconnect.
            if (_siteId != siteId)
            {
                // Ignore this message if this site was not effect by the VpnDisconnect
                return;
            }
            Log.Info($"Site connection lost on '{siteId}'.");
            _gatewayLogic.ForceReconnect();
        }

        private void HandleSiteConnected(string siteId)
        {
            if (_siteId == siteId)
            {
                Log.Info($"Site connection recovered on '{siteId}'.");
                // Recovery of this site only changes the timeout behavior to Inactive; it does not
                // trigger a reconnect.
                _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.Inactive);
            }
        }

        /// <summary>
        /// The three checks are independent, so one reason can cause several actions.
        /// InternalServerError adds the timeout buffer and also records the gateway as
        /// disconnected. ApiIncompatible forces never-timeout and also records it as disconnected.
        /// General only adds the buffer, and any other reason does nothing.
        /// </summary>
        private void HandleControlChannelDisconnected(DisconnectReason reason)
        {
            if (reason == DisconnectReason.InternalServerError || reason == DisconnectReason.General)
            {
                _gatewayLogic.AddTimeoutBuffer(TimeoutOnError);
            }

            if (reason == DisconnectReason.ApiIncompatible)
            {
                _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.ForceNeverTimeout);
            }

            if (reason == DisconnectReason.ApiIncompatible || reason == DisconnectReason.InternalServerError)
            {
                _siteStatusProvider.AddDisconnectedSites(new DisconnectedGateway(_siteId, _gatewayId));
            }
        }
    }
}
