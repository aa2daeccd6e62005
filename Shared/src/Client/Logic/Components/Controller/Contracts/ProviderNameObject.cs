/*
 * Data contract for one provider entry, mapping the JSON fields name, displayName, default, type
 * and redirectUrl; ToString renders all five on one line.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class ProviderNameObject
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The JSON key "default" is a C# keyword, so the member is named Default and mapped by
        /// DataMember.
        /// </summary>
        [DataMember(Name = "default")]
        public bool Default { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; set; }

        public override string ToString()
        {
            return $"Name: {Name}, DisplayName: {DisplayName}, Default: {Default}, Type: {Type}, RedirectUrl {RedirectUrl}";
        }
    }
}
