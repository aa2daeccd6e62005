using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time, in seconds since the start of the process.
    /// </summary>
    public class Time
    {
        private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

        private Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(SinceStart.Elapsed.TotalSeconds);
        }
    }
}
