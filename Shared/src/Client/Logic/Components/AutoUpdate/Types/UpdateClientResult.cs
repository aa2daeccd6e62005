/*
 * Describes the state of an update. The three-argument constructor always sets Complete and stores
 * the start action, link and flag; the state-only constructor leaves those null or false.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types {
    public class UpdateClientResult {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string UpdateLink { get; }
        public bool IsRedHatSeven { get; }

        /// <param name="startUpdating">Action that starts the update.</param>
        /// <param name="updateLink">URL for the downloaded update package</param>
        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isRedHatSeven) {
            State = UpdateClientState.Complete;
            StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
            IsRedHatSeven = isRedHatSeven;
        }
        /// <summary>
        /// Used for states such as Downloading or Error, which carry no start action.
        /// </summary>
        public UpdateClientResult(UpdateClientState state) {
            State = state;
        }
    }
}
