using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A certificate the controller hands out (CA certificates in PEM, the VPN certificate as issued).
    /// </summary>
    [DataContract]
    public class CertificateContract
    {
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
