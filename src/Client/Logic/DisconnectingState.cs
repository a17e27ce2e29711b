/*
 * Client state while a disconnect is in progress: each Process tick hands the work to
 * BusinessLogic.ProcessDisconnecting, the state reports Disconnecting, and it may only move on to
 * IdleState or LoggingInState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic)
            : base(businessLogic, ConnectionStatus.Disconnecting)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is IdleState || newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessDisconnecting();
        }

        public override string ToString()
        {
            return "disconnecting";
        }
    }
}
