using Shared.Client.App.Connection;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public delegate void ReadyDelegate(ReadyParams readyParams);
}
