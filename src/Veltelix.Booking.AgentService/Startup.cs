/*
 * Builds the OWIN pipeline. Nancy takes requests first, and those whose path contains "signalr"
 * are passed on to the CORS middleware and then to the SignalR endpoint, which generates
 * JavaScript proxies for hubs such as PaymentTerminalHub.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Nancy.Owin;
using Owin;

namespace Veltelix.Booking.AgentService
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // SignalR sends a keep-alive to connected clients every 10 seconds.
            GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(10);
            app.UseNancy(p =>
            {
                p.Bootstrapper = new SecureBootstapperWithCors();
                p.PerformPassThrough = x => x.Request.Path.Contains("signalr");
            });
            app.UseCors(CorsOptions.AllowAll);
            app.MapSignalR(new HubConfiguration { EnableJavaScriptProxies = true });                       
        }
    }
}
