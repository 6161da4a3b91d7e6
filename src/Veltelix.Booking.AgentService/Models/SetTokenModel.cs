/*
 * Body of the /setToken request, carrying the token for PrintingController.SetToken.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class SetTokenModel
    {
        public string Token { get; set; }
    }
}
