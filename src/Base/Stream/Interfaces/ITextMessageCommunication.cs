/*
 * Contract for sending and receiving whole messages as strings.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        void SendMessage(string message);
        string ReadMessage();
    }
}
