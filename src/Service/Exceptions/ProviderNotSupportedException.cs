/*
 * Signals an unsupported provider; ServiceUiHandler turns its message into a reported error.
 */
using System;

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
