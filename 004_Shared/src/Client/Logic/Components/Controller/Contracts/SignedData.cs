using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Data signed with the user's certificate, answering a certificate enter-password remedy.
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
