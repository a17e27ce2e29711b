/*
 * A control channel action that also carries a settable token identifier string.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface ITokenAction : IControlChannelAction
    {
        string TokenId { get; set; }
    }
}
