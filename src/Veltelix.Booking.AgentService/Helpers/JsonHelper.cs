/*
 * Wraps Newtonsoft.Json with one shared settings object, so serialized property names always come
 * out camelCase and both directions use the same settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Veltelix.Booking.AgentService.Helpers
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public static string Serialize(object data)
        {
            // A null object becomes an empty JSON object rather than the JSON literal null.
            if (data == null) return "{}";
            return JsonConvert.SerializeObject(data, _settings);
        }

        public static T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data, _settings);
        }
    }
}
