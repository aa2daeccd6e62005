using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnected)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is SetupState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "logging in";
        }
    }
}
