using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge is no longer valid and has to be started again. ExtraMessage is the
    /// controller's text for the user, if it sent one.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public string ExtraMessage { get; }

        public RadiusReinitializeException(Exception innerException, string extraMessage)
            : base(innerException?.Message, innerException)
        {
            ExtraMessage = extraMessage;
        }
    }
}
