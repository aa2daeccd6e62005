using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A one-time password sent to the controller; Type is "Otp", "Push", "Fido2" or (RadiusOtpContract) "Radius".
    /// </summary>
    [DataContract]
    public class OtpContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }
    }
}
