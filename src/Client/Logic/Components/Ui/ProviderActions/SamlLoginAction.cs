using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// SAML login step. LoginInProgress is true while the browser sign-in runs; it is the
    /// client's state and is not taken from the reply.
    /// </summary>
    public class SamlLoginAction : AuthenticationLoginAction<LiveSamlProviderContract>
    {
        public bool LoginInProgress { get; set; }

        protected override void SubmitResponse(LiveSamlProviderContract contract)
        {
            Log.Trace("[FeedTask: samlLoginAction]");
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveSamlProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: samlLoginAction]");
            return new LiveSamlProviderContract
            {
                LoginInProgress = LoginInProgress
            };
        }
    }
}
