/*
 * Base error body holding the id and message fields that the other error contracts extend.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class RestErrorContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
