using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Creates an ICommunicationServer; start is true when the caller omits it.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        ICommunicationServer Create(bool start = true);
    }
}
