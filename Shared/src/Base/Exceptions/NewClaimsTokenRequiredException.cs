using System;

namespace Shared.Base.Exceptions
{
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
