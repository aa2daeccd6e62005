using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.UserAction.Types {
    public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
}
