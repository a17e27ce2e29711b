/*
 * Exception raised when an operation fails; it carries a message and can wrap the exception that
 * caused the failure.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }
        public OperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
