using System.Threading;

namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        private const int DefaultTimeout = 30000;

        /// <summary>
        /// Token source that cancels after the timeout in milliseconds (-1 never cancels).
        /// </summary>
        public static CancellationTokenSource GetTimeoutTokenSource(int? timeout = null)
        {
            return new CancellationTokenSource(timeout ?? DefaultTimeout);
        }
    }
}
