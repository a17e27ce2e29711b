/*
 * Wraps an error text, which counts as an error only when it is neither null nor empty; the list
 * helpers keep just those.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public string Message { get; }

        /// <summary>
        /// The default empty message means new ErrorMessage() is not an error.
        /// </summary>
        public ErrorMessage(string message = "")
        {
            Message = message;
        }

        public static bool HasError(ErrorMessage errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage?.Message))
            {
                return false;
            }

            return true;
        }

        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages)
        {
            return CreateErrorMessagesList(errorMessages.ToList());
        }

        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            if (errors == null)
            {
                return null;
            }

            // Example: a null entry, an ErrorMessage("") and one with text give a one-element list
            // holding only the last.
            return errors.Where(HasError).ToList();
        }

        public override string ToString()
        {
            // Maps a null message to an empty string.
            if (!string.IsNullOrEmpty(Message))
            {
                return Message;
            }
            return "";
        }
    }
}
