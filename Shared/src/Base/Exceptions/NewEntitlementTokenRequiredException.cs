using System;

namespace Shared.Base.Exceptions
{
    public class NewEntitlementTokenRequiredException : Exception
    {
        public NewEntitlementTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
