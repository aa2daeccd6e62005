using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller's answer to an authentication: the claims token and the session settings.
    /// </summary>
    [DataContract]
    public class AuthenticationResponse
    {
        [DataMember(Name = "claimsToken")]
        private string RawClaimsToken { get; set; }

        public ClaimsToken ClaimsToken { get; private set; }

        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; private set; }

        [DataMember(Name = "passwordWarning")]
        public PasswordWarning PasswordWarning { get; private set; }

        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; private set; } = new List<OnDemandClaimContract>();

        [DataMember(Name = "deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; private set; } = new List<DeviceScriptChecksumContract>();

        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; private set; }

        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; private set; }

        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; private set; }

        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; private set; }

        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; private set; }

        [OnDeserialized]
        private void ParseClaimsToken(StreamingContext context)
        {
            ClaimsToken = new ClaimsToken(RawClaimsToken);
        }
    }
}
