using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts {
    /// <summary>
    /// A pending action as the UI sees it.
    /// </summary>
    [DataContract]
    public class ActionContract {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        [DataMember(Name = "secret", EmitDefaultValue = false)]
        public string Secret { get; set; }

        [DataMember(Name = "barcode", EmitDefaultValue = false)]
        public string Barcode { get; set; }

        [DataMember(Name = "otpUrl", EmitDefaultValue = false)]
        public string OtpUrl { get; set; }

        [DataMember(Name = "push", EmitDefaultValue = false)]
        public bool? Push { get; set; }

        [DataMember(Name = "fido2", EmitDefaultValue = false)]
        public bool? Fido2 { get; set; }
    }
}
