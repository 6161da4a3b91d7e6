/*
 * Holds three self-check results; Valid is true only when the server check and both the HTTP and
 * HTTPS interfaces passed.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class SelfCheckModel
    {
        public bool ServerHealthCheck { get; set; }
        public bool HttpInterface { get; set; }
        public bool HttpsInterface { get; set; }

        public bool Valid
        {
            get { return HttpInterface & HttpsInterface & ServerHealthCheck; }
        }
    }
}
