/*
 * Remedy kinds as values compared by their string. Each static property builds a new instance on
 * every access, so comparisons must use Equals or Value, not reference identity.
 */
namespace Shared.Client.Logic.Components.ClientApps.Remedies {
    using Shared.Client.Logic.Components.ClientApps.Types;

    public class RemedyType {
        private RemedyType(string value) {
            Value = value;
        }

        public string Value { get; }

        public static RemedyType DisplayMessage => new RemedyType("DisplayMessage");
        public static RemedyType Otp => new RemedyType("OtpAuthentication");
        public static RemedyType Password => new RemedyType("PasswordAuthentication");
        public static RemedyType Reason => new RemedyType("Reason");
        public static RemedyType Unknown => new RemedyType("Unknown");

        public bool IsDisplayMessage() {
            return Value == DisplayMessage.Value;
        }

        public static RemedyType GetRemedyType(ClientAppRemedy appRemedy) {
            return GetRemedyType(appRemedy.Type);
        }

        /// <summary>
        /// Maps the exact, case-sensitive type string to a RemedyType; any other string, including
        /// null, gives Unknown.
        /// </summary>
        public static RemedyType GetRemedyType(string type) {
            switch (type) {
                case "DisplayMessage": { return DisplayMessage; }
                case "OtpAuthentication": { return Otp; }
                case "Reason": { return Reason; }
                case "PasswordAuthentication": { return Password; }
                default: { return Unknown; }
            }
        }

        /// <summary>
        /// Two instances are equal when their Value strings match, e.g. Otp equals
        /// GetRemedyType("OtpAuthentication").
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is RemedyType other)) { return false; }

            return other.Value == Value;
        }

        public override int GetHashCode() {
            return Value == null ? 0 : Value.GetHashCode();
        }
    }
}
