/*
 * Contract for sending and receiving whole messages as byte arrays.
 */
namespace Shared.Base.Stream.Interfaces
{
    public interface IMessageCommunication
    {
        byte[] ReadMessage();
        void SendMessage(byte[] data);
    }
}
