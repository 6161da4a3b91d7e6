/*
 * Result the client parses from the JSON body of a successful response; setters let the
 * deserializer fill it.
 */
using System.Text.Json.Serialization;

namespace Veltelix.PochtabankValidationClient.Dto
{
    public class ValidationResponse
    {
        [JsonPropertyName("result")]
        public string Result { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }

        [JsonPropertyName("createDt")]
        public int CreateDt { get; set; }
    }
}
