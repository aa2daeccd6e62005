using System;

using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }

        void Process(Time currentTime);
    }
}
