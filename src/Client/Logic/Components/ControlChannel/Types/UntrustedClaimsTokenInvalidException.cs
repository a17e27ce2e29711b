using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// <see cref="IControlChannelClient.GetClaimsAsync"/> We send the next claims token with the begin request.
    /// Controller replies with new claims token to be used in device claims refreshes, when the API provider has specified that the claims token provided earlier is of a
    /// 'untrusted claims token type', see <see cref="UntrustedClaimsTokenInvalidException"/>.
    /// </summary>
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message) : base(message) { }

        public UntrustedClaimsTokenInvalidException(string message, Exception innerException) : base(message, innerException) { }
    }
}
