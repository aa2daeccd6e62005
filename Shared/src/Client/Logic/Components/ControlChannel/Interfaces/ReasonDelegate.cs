using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void ReasonDelegate(RemedyReason remedyReason);
}
