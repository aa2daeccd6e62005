using System;

namespace Shared.Base.Exceptions
{
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
