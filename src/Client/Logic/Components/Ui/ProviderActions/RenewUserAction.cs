using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A renewal prompt for a named credential with the time left before it expires. Renewal
    /// prompts carry no message.
    /// </summary>
    public abstract class RenewUserAction<TContract> : UserAction<TContract>, IRenewUserAction
        where TContract : LiveRemedyActionContract
    {
        public string Name { get; }

        public int TimeLeft { get; }

        protected RenewUserAction(string name, int timeLeft) : base("", "")
        {
            Name = name;
            TimeLeft = timeLeft;
        }
    }
}
