/*
 * Tells the interface about a client update by sending the update state and link in its contract;
 * any response submits the action without reading the contract.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// UpdateState and UpdateLink are sent as they stand when the contract is built, so unset
    /// values go out as null.
    /// </summary>
    public class NewClientUpdateAction : UserAction<LiveNewClientUpdateContract>
    {
        public string UpdateState { get; set; }

        public string UpdateLink { get; set; }

        protected override void SubmitResponse(LiveNewClientUpdateContract contract)
        {
            Submit();
        }

        protected override LiveNewClientUpdateContract CreateRemedyContract()
        {
            Log.Debug("[Contract: NewClientUpdateAction]");
            return new LiveNewClientUpdateContract
            {
                UpdateState = UpdateState,
                UpdateLink = UpdateLink
            };
        }
    }
}
