/*
 * Creates an IGatewayLogic from a protocol version, a site, a gateway id and a client app source.
 */
namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    using ClientApps;

    public interface IGatewayLogicFactory
    {
        IGatewayLogic CreateGatewayLogic(int protocolVersion, string site, string gatewayId, ClientAppSource clientAppSource);
    }
}
