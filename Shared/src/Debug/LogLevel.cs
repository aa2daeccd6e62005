namespace Shared.Debug
{
    /// <summary>
    /// Ordered from the least to the most verbose level.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace,
        Dump
    }
}
