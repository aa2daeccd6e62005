namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        bool Pause { set; }

        bool ShouldIBeRunning { get; }
    }
}
