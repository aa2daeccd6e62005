/*
 * Data contract holding a single public key string under the JSON name publicKey.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class PublicKeyContract
    {
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }
    }
}
