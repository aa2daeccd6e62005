using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Data signed with the user's certificate: certificate (base64 DER), data and its RSA-SHA256 signature (base64).
    /// </summary>
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
