using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A back-off timeout for the process loop: each activation waits the current interval and doubles it
    /// (up to the maximum) until <see cref="Reset"/> or an inactive behavior starts over.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            /// <summary>The activated timeout holds back the work until it has timed out.</summary>
            Normal,
            /// <summary>Nothing to wait for: the timeout counts as timed out and the back-off starts over.</summary>
            Inactive
        }

        private readonly int _initialSeconds;
        private readonly int _maximumSeconds;
        private int _intervalSeconds;
        private double _expiresAt;
        private Behavior _behavior = Behavior.Normal;

        public Timeout(int initialSeconds, int maximumSeconds)
        {
            _initialSeconds = initialSeconds;
            _maximumSeconds = Math.Max(initialSeconds, maximumSeconds);
            _intervalSeconds = initialSeconds;
        }

        public Behavior TimeoutBehavior
        {
            get => _behavior;
            set
            {
                _behavior = value;
                if (value == Behavior.Inactive)
                {
                    _intervalSeconds = _initialSeconds;
                }
            }
        }

        public bool HasTimedOut(Time currentTime)
        {
            return _behavior == Behavior.Inactive || currentTime.Seconds >= _expiresAt;
        }

        /// <summary>
        /// Starts waiting the current interval from now, keeping the current behavior.
        /// </summary>
        public void ActivateTimeout(Time currentTime)
        {
            _expiresAt = currentTime.Seconds + _intervalSeconds;
            _intervalSeconds = Math.Min(_intervalSeconds * 2, _maximumSeconds);
        }

        public void ActivateTimeout(Time currentTime, Behavior behavior)
        {
            TimeoutBehavior = behavior;
            ActivateTimeout(currentTime);
        }

        /// <summary>
        /// Waits the given number of seconds longer than the current timeout.
        /// </summary>
        public void AddTimeoutBuffer(int timeout)
        {
            _expiresAt = Math.Max(_expiresAt, Time.GetTimeInSecondsSinceStart().Seconds) + timeout;
        }

        /// <summary>
        /// Times out at once and starts the back-off over.
        /// </summary>
        public void Reset()
        {
            _expiresAt = 0;
            _intervalSeconds = _initialSeconds;
        }
    }
}
