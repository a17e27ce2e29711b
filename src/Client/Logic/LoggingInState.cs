/*
 * State during login: it reports Idle while each Process tick forwards the current time to
 * BusinessLogic.ProcessLoggingIn, and the only transition it accepts is to LoggedInState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic)
            : base(businessLogic, ConnectionStatus.Idle)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }
    }
}
