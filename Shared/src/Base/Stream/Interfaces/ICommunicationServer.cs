using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }
}
