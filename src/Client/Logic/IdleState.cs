/*
 * Resting state with no session: it reports Idle, does no work on a Process tick, and accepts a
 * transition only to LoggedInState or LoggingInState, so DoTransition refuses every other target.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic)
            : base(businessLogic, ConnectionStatus.Idle)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            // Just stay idle.
        }

        public override string ToString()
        {
            return "idle";
        }
    }
}
