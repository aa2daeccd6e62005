using System;

namespace Shared.Base.Exceptions
{
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException() : base("Session not found.")
        {
        }
    }
}
