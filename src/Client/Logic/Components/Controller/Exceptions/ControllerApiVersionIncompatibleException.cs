using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller rejected the API version in use (HTTP 406). It is an
    /// ApiVersionIncompatibleException, so handlers of the general case see it too.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
    {
        /// <summary>
        /// Highest version the controller accepts, 0 when its answer did not say.
        /// </summary>
        public int MaxVersion { get; }

        public ControllerApiVersionIncompatibleException(string message, Exception innerException, ControllerErrorContract error)
            : base(message, innerException)
        {
            MaxVersion = error?.MaxVersion ?? 0;
        }
    }
}
