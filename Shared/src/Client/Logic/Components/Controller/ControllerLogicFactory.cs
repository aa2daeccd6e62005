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

        // needs LogicFactory's one ControllerApi, the token and certificate providers, and whether to keep retrying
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
