#pragma warning disable CS0649 // set from the JSON file
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EvsaTixController
{
    // controller.json (camelCase names; relative paths are relative to its folder)
    internal sealed class ControllerConfig
    {
        public int Port, ClaimsTokenLifetimeSeconds, InactivityTimeoutMinutes;
        public int[] ApiVersions; // [min, max]
        public string DataDirectory, MessageOfTheDay, ClientUpdateUrl;
        public string UpdateFile; // served over plain HTTP on loopback at clientUpdateUrl's port and path
        public List<string> DnsServers = new List<string>(), DnsSearchDomains = new List<string>();
        public List<ProviderConfig> Providers = new List<ProviderConfig>();
        public List<JObject> Sites = new List<JObject>(); // the siteInfo of their entitlement tokens
        public List<UserConfig> Users = new List<UserConfig>();
        public JArray OnDemandClaims = new JArray();
        public Dictionary<string, string> DeviceScripts = new Dictionary<string, string>(); // name -> file
    }

    internal sealed class ProviderConfig
    {
        public Guid Id;
        public string Name, DisplayName, Type; // Type: "Credentials" or "Certificate"
    }

    // Password: credentials user; Subject and P12Password: certificate user (<username>.p12); OtpSecret: base32;
    // OnBoarding: a device needs an OTP first; Push: OTPs are pushes, which the user's device (this stand-in) confirms; Entitlements: site -> names; FailWith: request path -> status instead
    internal sealed class UserConfig
    {
        public string Username, Password, Subject, P12Password, OtpSecret;
        public bool OnBoarding, Push;
        public JObject Claims = new JObject();
        public Dictionary<string, List<string>> Entitlements = new Dictionary<string, List<string>>();
        public Dictionary<string, int> FailWith = new Dictionary<string, int>();
    }
}
