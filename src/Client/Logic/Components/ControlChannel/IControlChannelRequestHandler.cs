/*
 * Handle on a pending request's result; out T makes it covariant for reference types.
 */
namespace Shared.Client.Logic.Components.ControlChannel
{
    public interface IControlChannelRequestHandler<out T>
    {
        T GetResult();

        bool ResultCollected();

        void WaitForResult();
    }
}
