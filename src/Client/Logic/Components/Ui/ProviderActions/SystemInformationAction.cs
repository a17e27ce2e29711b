/*
 * Base for information steps that only show a message. The contract it builds carries just that
 * message, and an answer completes the step by calling Submit without reading any field of the
 * reply.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// An information step that only shows a message; any answer completes it.
    /// </summary>
    public abstract class SystemInformationAction : Action<LiveSystemInformationContract>
    {
        public string Message { get; }

        protected SystemInformationAction(string message)
        {
            Message = message;
        }

        internal override LiveSystemInformationContract CreateContract()
        {
            Log.Debug("[Contract: systemInformation]");
            return new LiveSystemInformationContract
            {
                Message = Message
            };
        }

        protected override void SubmitResponse(LiveSystemInformationContract contract)
        {
            Log.Trace("[FeedTask: systemInformation]");
            // Called whatever the reply holds.
            Submit();
        }
    }
}
