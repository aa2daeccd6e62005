using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly bool _isService;

        // Needs LogicFactory's one ControllerApi (the login's), the token and certificate providers, and
        // isService = clientType.IsService() (a service keeps retrying instead of signing out).
        public ControllerLogicFactory(ControllerApi controllerApi, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider, bool isService)
        {
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _isService = isService;
        }

        public ControllerLogic Create(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi,
                userActionLifeCycleLogic, _tokenProvider, _certificateProvider);
        }
    }
}
