using System.Linq;
using Nancy;

namespace Veltelix.Booking.AgentService.Helpers
{
    public static class CorsHelper
    {
        /// <summary>
        /// Echoes the request's Origin, so credentialed requests from the booking site's pages are allowed.
        /// </summary>
        public static void PrependContextWithCorsHeaders(ref NancyContext context)
        {
            context.Response
                .WithHeader("Access-Control-Allow-Origin", context.Request.Headers["Origin"].FirstOrDefault() ?? "*")
                .WithHeader("Access-Control-Allow-Credentials", "true")
                .WithHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS")
                .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-Type, Authorization, X-Requested-With");
        }
    }
}
