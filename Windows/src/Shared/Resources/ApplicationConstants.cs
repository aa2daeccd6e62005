/*
 * Fixed identifiers shared across the application: the id that Program passes when building the
 * log path, the executable name, registry key names and path, the certificate store name and the
 * updater service's names.
 */
namespace Windows.Shared.Resources
{
    internal static class ApplicationConstants
    {
        public const string Id = "EvsaTix";
        public const string Executable = "EvsaTix SDP";

        public const string RegKeyId = "EvsaTix";
        public const string RegKeySettings = "Full";
        public const string CredentialKeyId = "EvsaTix";

        public const string RegistryName = @"Software\\EvsaTix\\Full";
        public const string CertificateStoreName = "EvsaTix";

        public const string UpdaterServiceName = "EvsatixUpdateService";
        public const string UpdaterServiceDisplayName = "EvsaTix SDP Update Service";
    }
}
