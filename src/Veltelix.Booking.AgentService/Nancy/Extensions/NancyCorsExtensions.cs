/*
 * Adds a step at the end of Nancy's after-request pipeline that lets CorsHelper add CORS headers
 * to each response context.
 */
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Veltelix.Booking.AgentService.Helpers;

namespace Nancy.Extensions
{
    public static class NancyCorsExtensions
    {
        public static void EnableCORS(this IPipelines pipeline)
        {
            pipeline.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                CorsHelper.PrependContextWithCorsHeaders(ref ctx);
            });
        }
    }
}
