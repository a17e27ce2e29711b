using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions
{
    /// <summary>
    /// A stored client app with the requested ID could not be found.
    /// </summary>
    public class MissingIdException : Exception
    {
        /// <summary>
        /// Initialize this instance.
        /// </summary>
        /// <param name="message">The exception message</param>
        public MissingIdException(string message) : base(message) { }
    }
}
