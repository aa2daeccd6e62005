using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Shows the remedies of an app shortcut to the user, one at a time.
    /// </summary>
    public interface IUserActionInteractionProvider
    {
        void TryRemoveExisting();

        void CreateUserInteraction(IConsumable consumable, IUserActionEndListener userActionEndListener, ConsumableProperties properties);
    }
}
