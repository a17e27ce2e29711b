using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A remedy sent over the control channel: a control channel action that becomes a user action.
    /// </summary>
    public interface IRemedyControlChannelAction : IControlChannelAction, IUserActionConsumable
    {
    }
}
