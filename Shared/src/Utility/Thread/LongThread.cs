using System;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    /// <summary>
    /// Runs long-lasting work on its own named background thread.
    /// </summary>
    public static class LongThread
    {
        public static LongThreadHandle Run(Action action, string name)
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Error($"Thread '{name}' ended with an unhandled exception: {e}");
                }
            })
            {
                IsBackground = true,
                Name = name
            };
            thread.Start();
            return new LongThreadHandle(thread);
        }
    }
}
