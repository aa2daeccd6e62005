using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login.Interfaces
{
    public interface IUserLoginContextFactory
    {
        UserLoginContext Create(WindowsUser user);
    }
}
