namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IUserActionEndListener
    {
        void UserActionFinished();
    }
}
