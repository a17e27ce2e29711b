/*
 * Immutable outcome of a login handler: the next LoginState, an optional error to show and an
 * auto-login flag. The shorter constructors chain down, defaulting the error to null and the flag
 * to false; the parameterless one leaves all three at their defaults.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class LoginHandlerResult
    {
        public bool ShouldAutoLogin { get; private set; }
        public LoginState LoginState { get; private set; }
        public ErrorMessage ErrorMessage { get; private set; }

        public LoginHandlerResult()
        {
        }

        public LoginHandlerResult(LoginState loginState) : this(loginState, null)
        {
        }

        public LoginHandlerResult(LoginState loginState,
            ErrorMessage errorMessage) : this(loginState, errorMessage, false)
        {
        }

        public LoginHandlerResult(
            LoginState loginState, ErrorMessage errorMessage,
            bool autoLogin)
        {
            ShouldAutoLogin = autoLogin;
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }
    }
}
