using System;

namespace Shared.Client.Logic.Exceptions
{
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
