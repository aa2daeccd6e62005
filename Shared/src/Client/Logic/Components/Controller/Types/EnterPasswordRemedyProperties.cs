using System;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The remedy an answer belongs to, as the controller receives it.
    /// </summary>
    [DataContract]
    public class EnterPasswordRemedyProperties
    {
        public EnterPasswordRemedyProperties(RemedyProperties remedyProperties)
        {
            ClaimSuffix = remedyProperties.ClaimSuffix;
            ProviderId = remedyProperties.ProviderId;
        }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; private set; }

        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; private set; }
    }
}
