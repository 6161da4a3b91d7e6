/*
 * Pairs a type string with untyped data, so one shape can carry payloads of different kinds.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class StateSynchModel
    {
        public string Type { get; set; }
        public object Data { get; set; }
    }
}
