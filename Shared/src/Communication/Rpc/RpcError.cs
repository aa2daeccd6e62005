using System.Runtime.Serialization;

namespace Shared.Communication.Rpc
{
    [DataContract]
    public class RpcError
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
