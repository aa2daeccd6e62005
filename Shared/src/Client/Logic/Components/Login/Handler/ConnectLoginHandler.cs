using System;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Shows its login action and, once it is answered, connects to the controller with the answer.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : ILoginHandler where T : LoginAction
    {
        protected readonly ActionCenter ActionCenter;
        protected readonly ControllerLoginApi ControllerLoginApi;
        protected readonly LoginData LoginData;
        protected readonly T Action;

        protected ConnectLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData, T action)
        {
            ActionCenter = actionCenter;
            ControllerLoginApi = controllerLoginApi;
            LoginData = loginData;
            Action = action;
        }

        public bool OnBoardingRequired { get; private set; }

        public virtual bool Canceled => Action.State == ActionState.Cancelled;

        public virtual void Start(ErrorMessage logoutErrorMessage, bool autoLogin)
        {
            Action.LogoutErrorMessage = logoutErrorMessage;
            ActionCenter.RequestNewInput(Action);
        }

        public bool Process()
        {
            if (Action.State != ActionState.UserInputReceived)
            {
                return false;
            }

            Action.RemoveErrorMessages();
            try
            {
                try
                {
                    Connect();
                }
                catch (OnBoardingOtpException e)
                {
                    LoginData.OnBoardingOtpMessage = e.OtpMessage;
                    LoginData.OnBoardingOtpSeed = ControllerLoginApi.InitializeOnBoardingOtpSeed();
                    Log.Info($"On-boarding with '{LoginData.OnBoardingOtpSeed.GetType().Name}' required for '{e.Username}'.");
                    OnBoardingRequired = true;
                    ActionCenter.RemoveRequest(Action, true);
                    return false;
                }

                Log.Info($"Signed in with '{LoginData.IdentityProvider.Name}'.");
                ActionCenter.RemoveRequest(Action);
                return true;
            }
            catch (Exception e) when (e is ErrorMessageException || e is HttpException || e is RadiusReinitializeException)
            {
                Log.Warn($"Sign-in failed. {e.Message}");
                Action.ErrorMessage = new ErrorMessage(e.Message);
                ActionCenter.RequestNewInput(Action);
                return false;
            }
        }

        public void Dispose()
        {
            ActionCenter.RemoveRequest(Action, true);
        }

        /// <summary>
        /// Signs in at the controller with the answer of the action.
        /// </summary>
        protected abstract void Connect();
    }
}
