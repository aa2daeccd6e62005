using System;
using System.Runtime.InteropServices;

using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Fires <see cref="OnTrigger"/> once when the user has given no input for the Controller's inactivity timeout.
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        private const int CheckIntervalSeconds = 10;
        private readonly int _timeoutSeconds;
        private double _nextCheck;
        private bool _triggered;

        public event ClientIdleTriggerDelegate OnTrigger;

        public ClientIdleLogic(int inactivityTimeoutMinutes)
        {
            _timeoutSeconds = inactivityTimeoutMinutes * 60;
            Log.Info(_timeoutSeconds > 0
                ? $"Will sign out after {inactivityTimeoutMinutes} minutes without user input."
                : "Sign-out on inactivity is disabled.");
        }

        public void Process(Time currentTime)
        {
            if (_timeoutSeconds <= 0 || _triggered || currentTime.Seconds < _nextCheck)
            {
                return;
            }

            _nextCheck = currentTime.Seconds + CheckIntervalSeconds;
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info))
            {
                Log.Warn($"Could not read the last user input time, error {Marshal.GetLastWin32Error()}.");
                return;
            }

            var idleSeconds = unchecked((uint)Environment.TickCount - info.Time) / 1000;
            if (idleSeconds < _timeoutSeconds)
            {
                return;
            }

            Log.Info($"No user input for {idleSeconds} seconds.");
            _triggered = true;
            OnTrigger?.Invoke();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);
    }
}
