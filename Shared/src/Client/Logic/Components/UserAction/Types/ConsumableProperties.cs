namespace Shared.Client.Logic.Components.UserAction.Types {
    public class ConsumableProperties {
        public bool ShowFullscreen { get; set; }
        public string DisplayName { get; set; }
    }
}
