/*
 * Contract for the login flow: check prerequisites, try an auto-login whose result comes through
 * an out parameter, or call Start and then Process asynchronously. Each path yields a
 * LoginHandlerResult, and Finish takes a LoginState.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    using System.Threading.Tasks;
    using Ui.Types;

    public interface ILoginHandler
    {
        LoginState StateToFixPrerequisites { get; }

        void CheckPrerequisites();

        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);

        /// <summary>
        /// Both error messages default to null, so Start() can be called with no arguments.
        /// </summary>
        Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null, ErrorMessage logoutErrorMessage = null);

        Task<LoginHandlerResult> Process();

        void Finish(LoginState state);
    }
}
