/*
 * Base for login actions with a LiveLoginContract-derived contract that adds a RememberMe flag to
 * LoginAction.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction<TContract> : LoginAction<TContract>, IAuthenticationsAction
        where TContract : LiveLoginContract
    {
        public bool RememberMe { get; set; }
    }
}
