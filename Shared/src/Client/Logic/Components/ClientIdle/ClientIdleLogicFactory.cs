using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public class ClientIdleLogicFactory
    {
        private readonly ControllerApi _controllerApi;

        // needs the ControllerApi the sign-in uses: it holds the Controller's inactivity timeout
        public ClientIdleLogicFactory(ControllerApi controllerApi)
        {
            _controllerApi = controllerApi;
        }

        public IClientIdleLogic Create()
        {
            return new ClientIdleLogic(_controllerApi.InactivityTimeoutMinutes);
        }
    }
}
