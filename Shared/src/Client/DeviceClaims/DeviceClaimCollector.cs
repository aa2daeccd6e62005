/*
 * Builds the claims a device reports about itself and handles the managed app config provisioned
 * by the OS. GetSystemClaims starts from the provider's custom information and adds entries under
 * fixed claim names, then wraps them in a ComparableDictionary. RenewAndMigrateClaims puts those
 * claims into a fresh UntrustedClaimsToken and carries over the listed keys from the old token.
 * GetOnDemandClaimValue maps a command string to one provider call. The managed app config is a
 * JSON object of string pairs: ProcessManagedAppConfig stores it and may update the controller
 * URL, and ManagedAppConfigDeviceClaims later exposes its keys without the "ag_" prefix as claims.
 */
using Newtonsoft.Json;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;

namespace Shared.Client.DeviceClaims {
    /// <summary>
    /// Collects some basic device claims.
    /// </summary>
    public static class DeviceClaimCollector {
        /// <summary>
        /// Both keys carry the "ag_" prefix, so ManagedAppConfigDeviceClaims never turns them into
        /// claims; ProcessManagedAppConfig reads the "ag_url" entry to set the controller URL.
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config";
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Keys under which GetSystemClaims stores each value, and so the claim names the token
        /// carries.
        /// </summary>
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameService = "isService";
        private const string NameClientType = "clientType";

        /// <summary>
        /// A new set is built on each call; Headless, Sso and Connector count as services, and
        /// every other client type gives false.
        /// </summary>
        public static bool IsService(this ClientType clientType) {
            return new HashSet<ClientType> { ClientType.Headless, ClientType.Sso, ClientType.Connector }.Contains(clientType);
        }

        /// <summary>
        /// Retrieves all device claims from the system.
        /// Should be called once.
        /// </summary>
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType) {
            // The custom information is the base. The entries below are added with Add, so a
            // custom key that equals one of the claim names makes the call throw.
            var result = systemInformationProvider.GetCustomSystemInformation() ?? new Dictionary<string, object>();
            
            var isAdmin = systemInformationProvider.IsAdmin();
            result.Add(NameAdminClaim, isAdmin);

            var clientVersion = systemInformationProvider.GetClientVersion();
            result.Add(NameClientVersion, clientVersion);

            var os = systemInformationProvider.OsInformation;
            result.Add(NameOs, os);

            var locale = systemInformationProvider.GetLocale();
            result.Add(NameLocale, locale);

            var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            result.Add(NameFirewallEnabled, firewallEnabled);

            var macAddresses = systemInformationProvider.MacAddresses;
            result.Add(NameMacAddresses, macAddresses);

            result.Add(NameClientIps, GetClientIps());

            // Stored as the lowercased enum name, e.g. ClientType.Sso becomes "sso".
            result.Add(NameClientType, clientType.ToString().ToLower());
            result.Add(NameService, clientType.IsService());

            return new ComparableDictionary(result);
        }

        /// <summary>
        /// Maps the claim's Command to one provider call, passing the "path" or "name" entry of
        /// Parameters where the call needs it. An unknown command falls out of the switch, and any
        /// exception from the lookup or the provider is logged as a warning. Both cases return
        /// null, so a caller can't tell them apart from a provider that returned null.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim) {
            try {
                switch (onDemandClaim.Command) {
                    case "fileExists": return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize": return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated": return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated": return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion": return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512": return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning": return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList": return onDemandClaimProvider.ProcessList();
                    case "serviceRunning": return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList": return onDemandClaimProvider.ServiceList();
                    case "regExists": return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery": return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                }
            }
            catch (Exception e) {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {e.Message}");
            }

            // Reached for commands outside the switch and after a logged exception.
            return null;
        }

        /// <summary>
        /// Creates a new claims token with the current system claims.
        /// </summary>
        /// <param name="systemInformationProvider"></param>
        /// <param name="oldToken">keeps some old claims and copies them into the new token</param>
        /// <returns>token</returns>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, ClientType clientType) {
            // The new token starts empty. System claims go in first, then the migrated keys;
            // oldToken is dereferenced, so it must not be null.
            var result = new UntrustedClaimsToken();

            // Adding default claims
            var systemClaims = GetSystemClaims(systemInformationProvider, clientType);
            result.AddClaims(systemClaims);

            // Some old claims should/can be kept
            foreach (var key in MigrateKeys) {
                // Only keys listed in MigrateKeys and present in the old token's Plain are copied.
                // For example, an old token holding "reason" keeps that value, and all its other
                // claims are dropped.
                if (oldToken.Plain.ContainsKey(key)) {
                    result.AddClaim(key, oldToken.Plain[key]);
                }
            }

            return result;
        }

        /// <summary>
        /// Keys whose values survive a claims renewal; the list holds one key, "reason".
        /// </summary>
        private static readonly List<string> MigrateKeys =
            new List<string> {
                "reason"
            };

        /// <summary>
        /// Collects the unicast addresses of interfaces that are up, as strings. IPv6 link-local,
        /// loopback and IPv4 169.254.x.x addresses are skipped. An address seen on two interfaces
        /// appears once after Distinct. On a NetworkInformationException, the addresses gathered up
        /// to that point are still returned, and the inner exception's message is logged when there
        /// is one.
        /// </summary>
        private static ComparableList GetClientIps() {
            var clientIps = new List<string>();

            try {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up) {
                        clientIps.AddRange(
                        networkInterface.GetIPProperties().UnicastAddresses
                            .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal
                                    && !IPAddress.IsLoopback(ipInfo.Address)
                                    && !ipInfo.Address.ToString().StartsWith("169.254."))
                            .Select(ipInfo => ipInfo.Address.ToString()));
                    }
                }
            }
            catch (NetworkInformationException e) {
                Log.Error($"Unable to get client IPs for device claims: {(e.InnerException ?? e).Message}");
            }

            return new ComparableList(clientIps.Distinct().ToList());
        }

        /// <summary>
        /// Lists the physical addresses of non-loopback interfaces whose address string is
        /// non-empty, without duplicates. On a NetworkInformationException it returns an empty
        /// list. GetSystemClaims takes its MAC list from the provider instead.
        /// </summary>
        public static ComparableList GetMacAddresses() {
            try {
                return new ComparableList(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString()).Distinct().ToList());
            }
            catch (NetworkInformationException e) {
                Log.Error($"Unable to collect Mac address for device claims: {(e.InnerException ?? e).Message}");
            }

            return new ComparableList();
        }

        /// <summary>
        /// Returns an empty dictionary when no config is stored. Otherwise it copies every key that
        /// doesn't start with "ag_"; for example, {"ag_url":"x","dept":"sales"} yields
        /// {"dept":"sales"}. The check is case-sensitive, so "AG_x" is kept. A FormatException is
        /// logged and returns whatever was gathered before it.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager) {
            var result = new Dictionary<string, object>();
            var providedConfig = settingsManager.ManagedAppConfig;

            if (!string.IsNullOrEmpty(providedConfig)) {
                try {
                    // Gifting all app config(!ag_*) keys to controller to evaluate
                    var config = Serializer.ToObject<Dictionary<string, string>>(providedConfig);

                    foreach (var key in config.Keys) {
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture)) {
                            result.Add(key, config[key]);
                        }
                    }
                }
                catch (FormatException e) {
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }

            return result;
        }

        /// <summary>
        /// Processed the managed app config and saves it to the settings manager.
        /// If the controller url has been changed, it updates the settings manager too.
        /// </summary>
        /// <param name="provisionedConfig">the app config provisined by the os as json string</param>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced) {
            // Every step runs inside one try, so any exception, including a malformed URL that the
            // Uri constructor rejects, is logged and stops processing. An unchanged config is
            // skipped unless enforced is true.
            try {
                // If we have no configuration provided, nothing to do here
                if (string.IsNullOrEmpty(provisionedConfig)) {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info($"Loading managed app config: {provisionedConfig}");

                // If we have no new setting to save (i.e.: config is empty or unchanged), we stop
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig) {
                    return;
                }

                // Configuration has been changed. It is worth to check if the controller url is defined,
                // because it influences the onboarding process.
                var config = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                // The URL is applied before the config is saved. If parsing or Uri construction
                // throws, the stored config stays as it was, so the same string is processed again
                // on the next call.
                config.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrl);
                if (!string.IsNullOrEmpty(controllerUrl)) {
                    Log.Info($"Loading managed controller url: {controllerUrl}");
                    var uri = new Uri(controllerUrl);
                    // Uri overloads !=, so the setter runs only when a well-formed URL differs
                    // from the stored one.
                    if (uri.IsWellFormedOriginalString() && settingsManager.ControllerUrl != uri) {
                        settingsManager.ControllerUrl = uri;
                    }
                    else if (!uri.IsWellFormedOriginalString()) {
                        Log.Error($"Invalid controller url in app config: {controllerUrl}");
                    }
                }

                // (Re)save managed app config
                if (settingsManager.ManagedAppConfig != provisionedConfig) {
                    // When enforced is true and the string is unchanged, nothing is rewritten
                    // here, but the URL step above has still run.
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception e) {
                Log.Error($"Invalid managed app config: {e}");
            }
        }
    }
}
