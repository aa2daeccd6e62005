using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts {
    /// <summary>
    /// The answer to a UI request.
    /// </summary>
    [DataContract]
    public class ResultContract {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }
    }
}
