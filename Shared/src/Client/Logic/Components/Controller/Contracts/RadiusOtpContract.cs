/*
 * OtpContract subtype whose constructor sets Type to "Radius". It adds a State string serialized
 * as state, and its ToString shows only State.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class RadiusOtpContract : OtpContract
    {
        [DataMember(Name = "state")]
        public string State;

        public RadiusOtpContract()
        {
            Type = "Radius";
        }

        public override string ToString()
        {
            return $"State: {State}";
        }

    }
}
