using System.ServiceProcess;
using Shared.Debug;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Login;
using Windows.Shared.Service;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// PlapService implementation for Windows
    /// </summary>
    public class PlapWindowsService : WindowsService
    {
        private readonly UserLoginContextHandler _userLoginContextHandler;

        public PlapWindowsService(ISystemService systemService, UserLoginContextHandler userLoginContextHandler) 
            : base(systemService)
        {
            _userLoginContextHandler = userLoginContextHandler;
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.Debug($"On Session change {changeDescription.SessionId}");

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    {
                        SessionLogon(changeDescription.SessionId);
                        break;
                    }
                case SessionChangeReason.SessionLogoff:
                    {
                        SessionLogoff(changeDescription.SessionId);
                        break;
                    }
            }

            base.OnSessionChange(changeDescription);
        }

        private void SessionLogon(int sessionId)
        {
            var existingUser = Session.Get(sessionId);

            if (existingUser != null)
            {
                Log.Debug($"User with sessionId '{sessionId}' already exists as '{existingUser.Name}'");
                return;
            }

            var user = Session.Add(sessionId);
            if (user != null)
            {
                Log.Info($"New user '{user.Name}' found with sessionId '{sessionId}'");
                _userLoginContextHandler.NewSessionUser(user);
                return;
            }

            Log.Warn($"Failed to add '{sessionId}'");
        }

        private void SessionLogoff(int sessionId)
        {
            var user = Session.Get(sessionId);
            Session.Remove(sessionId);

            if (user == null)
            {
                Log.Warn($"User with sessionId '{sessionId}' doesn't exist but was removed");
                return;
            }

            Log.Info($"Removing user '{user.Name}' with sessionId '{sessionId}'");
            _userLoginContextHandler.RemovedSessionUser(user);
        }
    }
}
