/*
 * Nancy bootstrapper that enables CORS on the pipelines and then rejects, with 403 Forbidden,
 * every request whose client address is not exactly 127.0.0.1.
 */
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Nancy.TinyIoc;
using Veltelix.Booking.AgentService.Helpers;
using Veltelix.Booking.Core.Extensions;

namespace Veltelix.Booking.AgentService
{
	public class SecureBootstapperWithCors : DefaultNancyBootstrapper
	{
		protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
		{
			pipelines.EnableCORS();			
			pipelines.BeforeRequest += (context) =>
            {
                if(context.Request.UserHostAddress != "127.0.0.1") return HttpStatusCode.Forbidden;
                // Returning null lets the request go on to its route.
                return null;
            };
		}		
	}
}
