/*
 * Named-pipe names and a keychain prefix shared between processes. UiPipeServiceNameFormat holds a
 * {0} placeholder for string.Format, and the configurator picks PipeServiceName or
 * PlapPipeServiceName at startup.
 */
namespace Windows.Shared.Resources
{
    internal static class ServiceConstants
    {
        public const string ServiceKeychainTargetPrefix = "EvsaTixService:";
        public const string PipeServiceName = "evsatix.headless.service";
        public const string PlapPipeServiceName = "evsatix.plap.service";
        public const string UiPipeServiceNameFormat = "evsatix.ui.{0}";
        public const string UiPlapPipeServiceName = "evsatix.plap.ui";
        public const string VpnPipeName = "evsatixdriver";
        public const string UpdateServicePipeName = "evsatix.updater.service";
        public const string UpdateServiceUiPipeName = "evsatix.updater.ui";
    }
}
