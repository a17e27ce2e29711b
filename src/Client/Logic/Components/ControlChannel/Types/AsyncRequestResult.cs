using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Result of an async request sent to the controller over the control channel.
    /// 
    /// There is basically three outcomes of a control channel request. result, special exception or general exception.
    /// 
    /// If the exception is assigned, then present that to the consumer of the
    /// <see cref="Task"/>, if there is no exception, then use the <see cref="Result"/> as if it was returned from an method call that returns a value.
    /// </summary>
    /// <typeparam name="T">The type that a request will return if successful.</typeparam>
    public class AsyncRequestResult<T>
    {
        /// <summary>
        /// Contains a exception that should be presented to the caller, that has triggered this result.
        /// </summary>
        public readonly Exception Exception;

        /// <summary>
        /// Result [optional] of a successful request that was replied and handled by the controller.
        /// </summary>
        public readonly T Result;

        /// <summary>
        /// Either argument may be default. Consumers check Exception first and read Result only
        /// when Exception is null.
        /// </summary>
        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }
    }

    /// <summary>
    /// Signals that the current claims token has to be refreshed before the request can succeed.
    /// </summary>
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown when the channel cannot be opened or has closed. Reason decides how
    /// ControlChannelStatusProvider reacts to the failure.
    /// </summary>
    public class ControlChannelDisconnectedException : Exception
    {
        public readonly DisconnectReason Reason;

        public ControlChannelDisconnectedException(DisconnectReason reason, string message, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }

        public ControlChannelDisconnectedException(DisconnectReason reason, string message) : base(message)
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// Signals that a completely new claims token is needed, not just a refresh of the current one.
    /// </summary>
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals that the entitlement token used to open the channel has to be replaced.
    /// </summary>
    public class NewEntitlementTokenRequiredException : Exception
    {
        public NewEntitlementTokenRequiredException(string message) : base(message) { }

        public NewEntitlementTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
