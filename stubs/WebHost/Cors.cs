// Stand-in for Microsoft.Owin.Cors: UseCors(CorsOptions.AllowAll). For a request with an Origin header that reaches
// this middleware it echoes the origin with credentials allowed, and answers a preflight (OPTIONS with
// Access-Control-Request-Method) itself, allowing the requested method and headers.
using System.Collections.Specialized;
using Microsoft.Owin.Cors;
using Nancy;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();

        internal Response Preflight(string method, NameValueCollection headers)
        {
            var requestedMethod = headers["Access-Control-Request-Method"];
            if (method != "OPTIONS" || headers["Origin"] == null || requestedMethod == null) return null;
            var response = new Response().WithHeader("Access-Control-Allow-Methods", requestedMethod);
            if (headers["Access-Control-Request-Headers"] != null)
                response.WithHeader("Access-Control-Allow-Headers", headers["Access-Control-Request-Headers"]);
            Apply(headers, response);
            return response;
        }

        internal void Apply(NameValueCollection headers, Response response)
        {
            if (headers["Origin"] == null) return;
            response.WithHeader("Access-Control-Allow-Origin", headers["Origin"]).WithHeader("Access-Control-Allow-Credentials", "true");
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            app.Properties[typeof(CorsOptions).FullName] = options;
            return app;
        }
    }
}
