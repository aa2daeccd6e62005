using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        void Process(Time currentTime);

        bool DoTransition(IInternalState newState);
    }
}
