namespace Shared.Client.Logic.Components.AutoUpdate {
    using Ui.Types;

    /// <summary>
    /// This AutoUpdate logic is utilized when AutoDeploy cannot be set up properly from the startup.
    /// In this case no update check can be executed and the client is not necessarily up do date.
    /// </summary>
    public class NullVersionUpdateLogic : IVersionUpdateLogic {
        /// <summary>
        /// This event is never raised, so subscribers here are never notified of update state
        /// changes.
        /// </summary>
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public bool TriggerVersionUpdate(string url) {
            return false;
        }

        public bool HasPendingVersionUpdate() {
            return false;
        }

        public bool StartUpdating(out ErrorMessage errorMessage) {
            // Returns false with a null errorMessage, so callers must not expect an error with
            // every false result.
            errorMessage = null;
            return false;
        }
    }
}
