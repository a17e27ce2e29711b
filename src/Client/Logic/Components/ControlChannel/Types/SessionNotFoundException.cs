using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Indicates that the controller has limited session concurrently and that this client session has been revoked.
    /// </summary>
    public class SessionNotFoundException : Exception
    {
        /// <summary>
        /// Carries no message. The exception type alone says the session was revoked.
        /// </summary>
        public SessionNotFoundException()
        {
        }
    }
}
