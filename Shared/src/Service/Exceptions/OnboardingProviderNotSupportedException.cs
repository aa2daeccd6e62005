using System;

namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException : Exception
    {
    }
}
