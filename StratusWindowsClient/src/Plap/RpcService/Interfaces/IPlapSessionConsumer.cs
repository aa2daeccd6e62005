namespace Stratus.WindowsClient.Plap.RpcService.Interfaces
{
    public interface IPlapSessionConsumer
    {
        string PlapUser { get; }
        bool UserPlapSessionIsActive { get; }

        void LoggedInPlapUser(string username, string domain);
        void LoggedOutPlapUser();
    }
}
