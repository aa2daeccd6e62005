using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public interface IClientIdleLogic
    {
        event ClientIdleTriggerDelegate OnTrigger;

        void Process(Time currentTime);
    }
}
