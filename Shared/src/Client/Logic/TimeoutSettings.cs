using Shared.Base.Types;

namespace Shared.Client.Logic
{
    public class TimeoutSettings
    {
        private const int BackoffInitialSeconds = 1;
        private const int BackoffMaximumSeconds = 60;

        /// <summary>Milliseconds the business logic waits between two process rounds.</summary>
        public int LogicTimeout { get; } = 500;

        /// <summary>Seconds to wait for a connection (driver pipe, Controller, Gateways).</summary>
        public int ConnectionTimeout { get; } = 10;

        /// <summary>Seconds after sign-in during which the status stays Connecting until all Sites are up.</summary>
        public int ConnectingStatusTimeout { get; } = 30;

        /// <summary>Seconds a device script may run.</summary>
        public int RunScriptTimeout { get; } = 30;

        /// <summary>Milliseconds between two device claims updates.</summary>
        public int DeviceClaimsUpdateInterval { get; } = 300000;

        public static Timeout CreateBackoffTimeout()
        {
            return new Timeout(BackoffInitialSeconds, BackoffMaximumSeconds);
        }
    }
}
