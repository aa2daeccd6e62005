using System;

namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException : Exception
    {
        public OnboardingProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
