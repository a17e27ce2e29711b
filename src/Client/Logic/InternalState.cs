/*
 * Base for the client connection states, holding the owning BusinessLogic and the ConnectionStatus
 * that the state exposes. DoTransition asks the subclass whether the target state is allowed
 * before anything changes.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;
        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            this.BusinessLogic = businessLogic;
        }

        public bool DoTransition(IInternalState newState)
        {
            // A refused target returns false and leaves BusinessLogic untouched.
            if (!IsValidTransition(newState))
                return false;

            // The current state is discarded before the new one is prepared.
            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);
            return true;
        }

        protected abstract bool IsValidTransition(IInternalState newState);

        public abstract void Process(Time currentTime);
    }
}
