using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggedInState : InternalState
    {
        private readonly int _connectingStatusTimeout;
        private Time _connectingSince;

        public LoggedInState(BusinessLogic businessLogic, int connectingStatusTimeout)
            : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingStatusTimeout = connectingStatusTimeout;
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);

            _connectingSince ??= currentTime;
            var status = GetStatus(BusinessLogic.GetConnectedSites(),
                currentTime.Seconds - _connectingSince.Seconds < _connectingStatusTimeout);
            if (status == ConnectionStatus)
            {
                return;
            }

            ConnectionStatus = status;
            BusinessLogic.RefreshConnectionStatus();
        }

        private static ConnectionStatus GetStatus(BusinessLogic.ConnectedSitesStatus sites, bool connecting)
        {
            switch (sites)
            {
                case BusinessLogic.ConnectedSitesStatus.All:
                    return ConnectionStatus.Connected;
                case BusinessLogic.ConnectedSitesStatus.Partially when !connecting:
                    return ConnectionStatus.PartiallyConnected;
                case BusinessLogic.ConnectedSitesStatus.None when !connecting:
                    return ConnectionStatus.NoneConnected;
                default:
                    return ConnectionStatus.Connecting;
            }
        }

        public override string ToString()
        {
            return "logged in";
        }
    }
}
