/*
 * Byte-level connection contracts: a client that connects, sends and reads raw bytes, and a server
 * that raises an event with each opened client connection.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public delegate void ConnectionOpenDelegate(ICommunication client);
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);
        byte[] Read(int extraTimeout = 0);
        void Connect(string ipAddress = null);
    }

    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;
        void Start();
    }
}
