/*
 * Body of the POST /useBookingShift request; a missing field deserializes as false.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class UseBookingShiftModel
    {
        public bool UseBookingShift { get; set; }
    }
}
