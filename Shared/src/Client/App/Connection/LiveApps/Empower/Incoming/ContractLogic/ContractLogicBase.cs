using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    /// <summary>
    /// Common base of the UI requests: each carries out its request against the action center and answers the UI.
    /// </summary>
    public abstract class ContractLogicBase {
        public abstract ResultContract Response(IActionCenterConsumer actionCenter);

        protected static ResultContract Done() => new ResultContract { Success = true };

        protected static ResultContract Failed(string error) {
            Log.Warn(error);
            return new ResultContract { Success = false, Error = error };
        }

        /// <summary>
        /// Hands the UI's answer to the first pending action of type T (login actions have no id).
        /// </summary>
        protected static ResultContract RespondPendingAction<T>(IActionCenterConsumer actionCenter, System.Action<T> respond) where T : class {
            var action = actionCenter.GetPendingConsumerActions().OfType<T>().FirstOrDefault();
            if (action == null) return Failed($"No pending {typeof(T).Name}");

            respond(action);
            return Done();
        }

        /// <summary>
        /// Hands the UI's answer to the pending user action with the given id.
        /// </summary>
        protected static ResultContract RespondUserAction<T>(IActionCenterConsumer actionCenter, string id, System.Action<T> respond) where T : Action {
            var action = actionCenter.UserActionToId.GetObject(id) as T;
            if (action == null || !actionCenter.GetPendingConsumerActions().Contains(action)) {
                return Failed($"No pending {typeof(T).Name} with id '{id}'");
            }

            respond(action);
            return Done();
        }

        /// <summary>
        /// The user has read or done what the user action asked, which dismisses it.
        /// </summary>
        protected static ResultContract Acknowledge(IActionCenterConsumer actionCenter, string id) =>
            RespondUserAction<Action>(actionCenter, id, action => action.Submit());
    }
}
