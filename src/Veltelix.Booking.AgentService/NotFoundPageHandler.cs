/*
 * Hooks into Nancy's status-code handling for 404 only: the context is passed by reference to
 * CorsHelper.PrependContextWithCorsHeaders, and the response is then given the 404 status.
 */
using Nancy;
using Nancy.ErrorHandling;
using Veltelix.Booking.AgentService.Helpers;

namespace Veltelix.Booking.AgentService
{
    public class NotFoundPageHandler : IStatusCodeHandler
    {
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            CorsHelper.PrependContextWithCorsHeaders(ref context);
            context.Response.WithStatusCode(statusCode);
        }
    }
}
