using System;

namespace Shared.Base.Exceptions
{
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
