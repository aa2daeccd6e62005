/*
 * Tracks which Windows user signed in through PLAP and starts or tears down a user-side login
 * context as that user's session appears or disappears. LoggedInPlapUser records the expected user
 * string. NewSessionUser compares each new session against it; on a match it leaves service mode,
 * sets the display name and starts a login context. Removal of that session, a PLAP logout and a
 * new PLAP login all go through RemoveLoginContext, which returns to service mode.
 */
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login
{
    public class UserLoginContextHandler : IPlapSessionConsumer
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly IUserLoginContextFactory _userLoginContextFactory;
        private readonly ISettingsManager _settingsManager;

        private UserLoginContext _userLoginContext;
        /// <summary>
        /// Null until LoggedInPlapUser runs and again after every removal, so a new session can
        /// only match after a PLAP login.
        /// </summary>
        public string PlapUser { get; private set; }

        public bool UserPlapSessionIsActive
        {
            get;
            private set;
        }

        public UserLoginContextHandler(IActionCenterConsumer actionCenter, IUserLoginContextFactory userLoginContextFactory,
                                       ISettingsManager settingsManager)
        {
            _actionCenter = actionCenter;
            _userLoginContextFactory = userLoginContextFactory;
            _settingsManager = settingsManager;
        }

        public void NewSessionUser(WindowsUser user)
        {
            var sessionUserString = user.CreateUserString();
            Log.Debug($"New session as user '{sessionUserString}', with expected user as '{PlapUser}'.");
            // Sessions of any other user are ignored.
            if (PlapUser == sessionUserString)
            {
                Log.Info($"Creating new login context for user '{user.Name}.'");
                _settingsManager.IsService = false; // we will try to run as user, report can run be changed
                _actionCenter.SetDisplayName(user.Name);
                _userLoginContext = _userLoginContextFactory.Create(user);
                // Waits for the asynchronous start by blocking on Result.
                if (_userLoginContext.RunAsync().Result)
                {
                    Log.Info("User process successfully started.");
                    UserPlapSessionIsActive = true;
                }
                else
                {
                    Log.Error("User process could not be started.");
                    _userLoginContext.Dispose();
                    UserPlapSessionIsActive = false;
                }
            }
        }

        [UsedImplicitly]
        public void RemovedSessionUser(WindowsUser user)
        {
            var sessionUserString = user.CreateUserString();
            Log.Debug($"Session removal detected for '{sessionUserString}', with expected user '{PlapUser}'");
            if (PlapUser == sessionUserString)
            {
                Log.Info("The currently logged in PLAP user has logged out");
                UserPlapSessionIsActive = false;
                RemoveLoginContext();
            }
        }

        [UsedImplicitly]
        public void LoggedInPlapUser(string username, string domain)
        {
            var plapUser = WindowsUser.CreateUserString(username, domain);
            Log.Info($"User has logged in to EvsaTix from PLAP as '{plapUser}'");
            // An existing context is torn down first; RemoveLoginContext also clears PlapUser,
            // which is then set to the new user.
            if (_userLoginContext != null)
            {
                Log.Info("New login on PLAP, remove current context");
                RemoveLoginContext();
            }
            PlapUser = plapUser;
        }

        [UsedImplicitly]
        public void LoggedOutPlapUser()
        {
            Log.Info("User has requested logout from EvsaTix using PLAP");
            RemoveLoginContext();
        }

        private void RemoveLoginContext()
        {
            _userLoginContext?.Dispose();
            _userLoginContext = null;
            UserPlapSessionIsActive = false;
            PlapUser = null;
            // Logs the action center out, passing null and true.
            _actionCenter.Logout(null, true);
            // Going back to service mode means claims updates run without impersonation and device
            // scripts are disallowed again.
            _settingsManager.IsService = true;
        }
    }
}
