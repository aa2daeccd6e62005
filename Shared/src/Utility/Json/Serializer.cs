using System;
using Newtonsoft.Json;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Reads a JSON text; malformed JSON throws a <see cref="FormatException"/>.
        /// </summary>
        public static T ToObject<T>(string json, JsonSerializerSettings settings = null)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException e)
            {
                throw new FormatException($"Could not read {typeof(T).Name} from JSON: {e.Message}", e);
            }
        }
    }
}
