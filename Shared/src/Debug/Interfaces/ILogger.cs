namespace Shared.Debug.Interfaces
{
    public interface ILogger
    {
        void Write(LogLevel level, string message);
    }
}
