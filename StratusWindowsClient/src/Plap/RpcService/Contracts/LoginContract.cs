/*
 * Data contract for the login status. The DataMember names fix the lowercase keys.
 * PlapLoginHandler sets Status on every contract it builds, and sets the onboarding fields only
 * for the OnboardingRequired state.
 */
using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts
{
    [DataContract]
    public class LoginContract
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "waitingMessage")]
        public string WaitingMessage { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }

        [DataMember(Name = "onboardingImage")]
        public string OnboardingImage { get; set; }

        [DataMember(Name = "onboardingMessage")]
        public string OnboardingMessage { get; set; }
    }
}
