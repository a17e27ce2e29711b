/*
 * Builds control channel clients tied to a given IGatewayLogic, exposes the channel Uri and offers
 * a CleanUp call.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    using System;
    using Gateway.Interfaces;

    public interface IControlChannelFactory
    {
        Uri ControlChannelUrl { get; }
        ControlChannel.Interfaces.IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
        void CleanUp();
    }
}
