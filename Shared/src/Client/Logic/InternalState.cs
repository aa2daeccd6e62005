/*
 * Base for the business logic states. Each holds its owning BusinessLogic and the connection
 * status it reports. DoTransition asks this state whether the target is allowed, then has
 * BusinessLogic discard this state and prepare the target before returning true.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;

        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        protected abstract bool IsValidTransition(IInternalState newState);
        public abstract void Process(Time currentTime);

        public bool DoTransition(IInternalState newState)
        {
            if (IsValidTransition(newState) == false)
            {
                return false;
            }

            // Discard runs before prepare, so the old state's sub-logics are released before the
            // new state creates its own.
            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);
            return true;
        }
    }
}
