namespace Shared.Extensions
{
    public static class LogExtensions
    {
        public static string CreateCallerLog(this string name, string message)
        {
            return $"[{name}] {message}";
        }

        public static string CreateCallerLog(this object caller, string name, string message)
        {
            return $"[{caller.GetType().Name}:{name}] {message}";
        }
    }
}
