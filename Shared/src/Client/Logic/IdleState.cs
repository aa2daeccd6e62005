/*
 * Starting state, reporting Idle connection status. Its tick does nothing, and it accepts only
 * moves to Setup, LoggingIn or LoggedIn, so another IdleState is rejected.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            if (newState is SetupState || newState is LoggedInState || newState is LoggingInState)
            {
                return true;
            }

            return false;
        }

        public override void Process(Time currentTime)
        {}

        public override string ToString()
        {
            return "idle";
        }
    }
}
