// Stand-in for Owin (IAppBuilder), Nancy.Owin (NancyOptions, UseNancy) and Microsoft.Owin.Hosting (WebApp.Start<T>,
// StartOptions). WebApp.Start calls the startup class's Configuration(IAppBuilder), then one HttpListener serves every
// URL of StartOptions: a request goes to Nancy unless PerformPassThrough says so, else through CORS to SignalR.
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Nancy;
using Nancy.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class NancyAppBuilderExtensions
    {
        public static IAppBuilder UseNancy(this IAppBuilder app, Action<NancyOptions> configuration)
        {
            var options = new NancyOptions();
            configuration(options);
            app.Properties[typeof(NancyOptions).FullName] = options;
            return app;
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        internal T Get<T>() where T : class => Properties.TryGetValue(typeof(T).FullName, out var value) ? (T)value : null;
    }

    /// <summary>Finds the concrete types of the assemblies that use this stand-in, as Nancy and SignalR scan for modules and hubs.</summary>
    internal static class TypeScan
    {
        internal static IEnumerable<Type> Find(Type baseType)
        {
            var own = typeof(TypeScan).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
        }
    }
}

namespace Nancy.Owin
{
    public class NancyOptions
    {
        public DefaultNancyBootstrapper Bootstrapper { get; set; }
        public Func<NancyContext, bool> PerformPassThrough { get; set; } = context => false;
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new global::Owin.AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) }).Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            return new Host(app, options.Urls);
        }
    }

    internal sealed class Host : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly NancyOptions _nancy;
        private readonly NancyEngine _engine;
        private readonly CorsOptions _cors;
        private readonly HubDispatcher _hubs;

        internal Host(global::Owin.AppBuilder app, IEnumerable<string> urls)
        {
            _nancy = app.Get<NancyOptions>();
            _engine = _nancy == null ? null : new NancyEngine(_nancy.Bootstrapper);
            _cors = app.Get<CorsOptions>();
            _hubs = app.Get<HubConfiguration>() == null ? null : new HubDispatcher();
            foreach (var url in urls) _listener.Prefixes.Add(url);
            _listener.Start();
            Accept();
        }

        private void Accept()
        {
            try
            {
                _listener.BeginGetContext(result =>
                {
                    HttpListenerContext context;
                    try { context = _listener.EndGetContext(result); }
                    catch (Exception) { context = null; }
                    if (_listener.IsListening) Accept();
                    if (context != null) ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }, null);
            }
            catch (Exception) { }
        }

        private void Serve(HttpListenerContext listenerContext)
        {
            var request = listenerContext.Request;
            var response = listenerContext.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var context = new NancyContext
                {
                    Request = new Request
                    {
                        Method = request.HttpMethod,
                        Url = new Url { Scheme = request.Url.Scheme },
                        Path = request.Url.AbsolutePath,
                        Body = body,
                        UserHostAddress = request.RemoteEndPoint.Address.ToString(),
                        Headers = new RequestHeaders(request.Headers)
                    }
                };
                // The order is fixed here, whatever order Configuration added Nancy, CORS and
                // SignalR in, where Katana runs middleware in the order it was registered. Nancy
                // takes each request first, and CORS headers reach only what Nancy passes through.
                if (_engine != null && !_nancy.PerformPassThrough(context))
                    _engine.Handle(context);
                else
                {
                    context.Response = _cors?.Preflight(request.HttpMethod, request.Headers);
                    if (context.Response == null)
                    {
                        context.Response = _hubs?.Handle(request.Url.AbsolutePath, request.QueryString, Encoding.UTF8.GetString(body.ToArray())) ?? Nancy.HttpStatusCode.NotFound;
                        _cors?.Apply(request.Headers, context.Response);
                    }
                }
                Write(response, context.Response);
            }
            catch (Exception)
            {
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private static void Write(HttpListenerResponse target, Response source)
        {
            target.StatusCode = (int)source.StatusCode;
            if (source.ContentType != null) target.ContentType = source.ContentType;
            foreach (var header in source.Headers) target.Headers[header.Key] = header.Value;
            var bytes = Encoding.UTF8.GetBytes(source.Body);
            target.ContentLength64 = bytes.Length;
            target.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
