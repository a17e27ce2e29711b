/*
 * Approval step with an empty contract. An answer is submitted without reading the reply and,
 * unlike the login steps that call SubmitWithLinks, without passing on its links.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// First-run approval prompt; any answer counts as approval.
    /// </summary>
    public class UserApprovalAction : LoginAction<LiveUserApprovalContract>
    {
        protected override void SubmitResponse(LiveUserApprovalContract contract)
        {
            Log.Trace("[FeedTask: userApprovalAction]");
            Submit();
        }

        protected override LiveUserApprovalContract CreateLoginContract()
        {
            Log.Debug("[Contract: userApprovalAction]");
            return new LiveUserApprovalContract();
        }
    }
}
