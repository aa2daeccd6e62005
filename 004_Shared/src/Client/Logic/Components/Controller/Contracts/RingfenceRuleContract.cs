using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A ringfence rule of the authorization: the application it confines and the hosts it may reach.
    /// </summary>
    [DataContract]
    public class RingfenceRuleContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "application")]
        public string Application { get; set; }

        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }
    }
}
