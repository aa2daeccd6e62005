using System;

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
