/*
 * Request sent to the validation service by PochtabankValidationApiClient. Every property except
 * Online is serialized into the JSON body under its attribute name. Values are only set in the
 * constructor.
 */
using System.Text.Json.Serialization;

namespace Veltelix.PochtabankValidationClient.Dto
{
    public class ValidationRequest
    {
        /// <summary>
        /// Kept out of the JSON body; the client sends it as the "online" query parameter instead.
        /// </summary>
        [JsonIgnore] public bool Online { get; }

        [JsonPropertyName("buyer")] public string Buyer { get; }

        [JsonPropertyName("rrn")] public string Rrn { get; }

        [JsonPropertyName("eventId")] public string EventId { get; }

        [JsonPropertyName("placeId")] public string PlaceId { get; }

        [JsonPropertyName("organizationId")] public string OrganizationId { get; }

        [JsonPropertyName("eventSessionTimestamp")]
        public string EventSessionTimestamp { get; }

        [JsonPropertyName("clientBuyIpAddress")]
        public string ClientBuyIpAddress { get; }

        /// <summary>
        /// Arguments are stored as given, without checks, so null strings are serialized as JSON
        /// nulls; online defaults to false.
        /// </summary>
        public ValidationRequest(string buyer, string rrn, string eventId, string placeId, string organizationId, string eventSessionTimestamp, string clientBuyIpAddress, bool online = false)
        {
            Buyer = buyer;
            Rrn = rrn;
            EventId = eventId;
            PlaceId = placeId;
            OrganizationId = organizationId;
            EventSessionTimestamp = eventSessionTimestamp;
            ClientBuyIpAddress = clientBuyIpAddress;
            Online = online;
        }
    }
}
