using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base class for the prompts shown to the user after sign-in (remedies, notices, renewals).
    /// The subclass builds its own contract; the display flags every prompt shares are set on top.
    /// </summary>
    public abstract class UserAction<TContract> : ProcessingAction<TContract>, IUserAction
        where TContract : LiveRemedyActionContract
    {
        public string Id { get; set; }

        public bool Changed { get; set; }

        public bool ShowSuccessfulCheck { get; set; }

        public string Message { get; set; }

        public string Source { get; set; }

        public bool ShowFullscreen { get; set; }

        protected UserAction() : this("", "")
        {
        }

        protected UserAction(string message, string source)
        {
            Message = message;
            Source = source;
        }

        protected abstract TContract CreateRemedyContract();

        internal override TContract CreateContract()
        {
            var contract = CreateRemedyContract();
            contract.Changed = Changed;
            contract.Processing = Processing;
            contract.Show = ShowFullscreen;
            contract.ShowSuccessfulCheck = ShowSuccessfulCheck;
            return contract;
        }

        /// <summary>
        /// The type key of this prompt's contract, e.g. "otp" or "reason".
        /// </summary>
        public string GetContractType()
        {
            return CreateRemedyContract().Type;
        }
    }
}
