using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's OTP seed: "secret" (authenticator app), "push", "radius", "fido2" or "none".
    /// </summary>
    [DataContract]
    public class OtpSeedContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }

        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        [DataMember(Name = "registration")]
        public bool Registration { get; set; }

        public IOtpSeed ToOtpSeed()
        {
            switch (Type)
            {
                case "secret":
                    return new SecretOtp(Secret, Barcode, OtpAuthUrl);
                case "push":
                    return new PushOtp(SendPassword, Timeout);
                case "radius":
                    return new RadiusChallenge(Message, State, Timeout);
                case "fido2":
                    return new FIDO2Otp(Challenge, Registration);
                default:
                    return new NoSeed();
            }
        }
    }
}
