/*
 * Error body from the controller that adds a minimum and maximum supported version to the
 * inherited id and message. TranslateControllerHttpBody deserializes a raw HTTP body string into
 * it.
 */
using System.Runtime.Serialization;

using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class ControllerErrorContract : RestErrorContract
    {
        [DataMember(Name = "minSupportedVersion")]
        public int MinSupportedVersion { get; set; }

        [DataMember(Name = "maxSupportedVersion")]
        public int MaxSupportedVersion { get; set; }

        public static ControllerErrorContract TranslateControllerHttpBody(string body)
        {
            return Serializer.ToObject<ControllerErrorContract>(body, null);
        }
    }
}
