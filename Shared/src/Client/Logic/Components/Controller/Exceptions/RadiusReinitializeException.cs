using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge was rejected: a new challenge must be requested.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException innerException, string message) : base(message ?? innerException.Message, innerException)
        {
        }
    }
}
