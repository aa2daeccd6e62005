using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnecting)
        {}

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState;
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
