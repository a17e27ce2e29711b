/*
 * Carries a controller's password warning, its message and expiry text, to the user through the
 * login data's consumables.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Expires = expires;
            Message = message;
        }

        public string Message { get; set; }

        public string Expires { get; set; }
    }
}
