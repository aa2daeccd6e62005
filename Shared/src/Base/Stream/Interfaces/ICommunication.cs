using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunication : IDisposable
    {
        byte[] Read(int extraTimeout = 0);

        void Send(byte[] data);
    }
}
