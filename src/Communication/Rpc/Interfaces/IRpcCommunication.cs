using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Utility;

namespace Shared.Communication.Rpc.Interfaces
{
    public delegate void OnDisconnectedDelegate();

    /// <summary>
    /// Interface representing a connection towards a json rpc server
    /// </summary>
    public interface IRpcCommunication : IDisposable
    {
        /// <summary>
        /// Start the communication read thread.
        /// </summary>
        void Start();

        /// <summary>
        /// StartBlocking runs the read loop on the calling thread, unlike Start. WaitForDisconnect
        /// blocks until the connection closes.
        /// </summary>
        void StartBlocking();
        void WaitForDisconnect();
      
        /// <summary>
        /// Send a notification of the method to the server.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        void Notification(string method, params object[] parameters);

        void NotificationWithObject(string method, object parameters);

        /// <summary>
        /// When timeout is null the implementation's default timeout applies.
        /// </summary>
        T RequestWithObject<T>(string method, object parameters = null, int? timeout = null);
        
        T Request<T>(string method, params object[] parameters);
    
        Task<T> RequestWithObjectTask<T>(string method, object parameters, int? timeout = null);
        Task<T> RequestTask<T>(string method, params object[] parameters);

        /// <summary>
        /// Raised when the server connection closes.
        /// </summary>
        event OnDisconnectedDelegate OnDisconnected;
    }
}
