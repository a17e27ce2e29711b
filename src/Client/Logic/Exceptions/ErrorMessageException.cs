/*
 * Exception that also turns its message into a UiError, placed as either the global or the local
 * error, with an optional extra message added by the second constructor.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{   
    public class ErrorMessageException : Exception
    {
        public readonly UiError UiError;
        /// <summary>
        /// Exactly one of GlobalError and LocalError is set; with the default isLocal false it is
        /// GlobalError.
        /// </summary>
        public ErrorMessageException(string message, bool isLocal = false) : base(message)
        {
            var error = new ErrorMessage(message);
            UiError = new UiError
            {
                GlobalError = isLocal ? null : error,
                LocalError = isLocal ? error : null
            };
        }

        public ErrorMessageException(string message, string extraMessage, bool isLocal = false) : this(message, isLocal)
        {
            UiError.ExtraMessage = extraMessage;
        }
    }
}
