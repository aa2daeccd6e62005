using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Application
{
    public class WindowsLogicConfiguration
    {
        public ActionCenter ActionCenter { get; set; }
        public AppConfiguration AppConfiguration { get; set; }
        public LogicFactory LogicFactory { get; set; }
        public IConfiguratorManager ConfiguratorManager { get; set; }
        public SecureStorage SecureStorage { get; set; }
    }
}
