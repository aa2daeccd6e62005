using Shared.Client.App;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public delegate void AppSettingsUpdatedDelegate(AppSettings settings);
}
