using System;

namespace Shared.Client.Logic.Exceptions
{
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
