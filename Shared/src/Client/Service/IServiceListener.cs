using System;

namespace Shared.Client.Service
{
    public interface IServiceListener : IDisposable
    {
        void Start();
    }
}
