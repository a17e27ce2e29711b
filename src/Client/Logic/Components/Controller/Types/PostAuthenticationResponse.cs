/*
 * Post-authentication reply data, where PasswordWarning stays null unless it is set.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PostAuthenticationResponse
    {
        public PostAuthenticationResponse()
        {

        }

        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
