/*
 * Body of the /setConfig request; both numbers are nullable, so either may be left out.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class SetConfigModel
    {
        public int? FinalBsoNumber { get; set; }
        public int? CurrentBsoNumber { get; set; }
    }
}
