using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Carries a message meant for the user, optionally with a detail.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message) : base(message)
        {
        }

        public ErrorMessageException(string message, string detail) : base(message)
        {
            Detail = detail;
        }

        public string Detail { get; }
    }
}
