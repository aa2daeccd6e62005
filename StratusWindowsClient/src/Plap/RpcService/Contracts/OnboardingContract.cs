/*
 * Data contract holding one onboarding secret under the key onboardingSecret.
 */
using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts
{
    [DataContract]
    public class OnboardingContract
    {
        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }
    }
}
