// Stand-in for Nancy 1.x: the subset the agent (002) calls. NancyModule Get/Post routes, Request (Url.Scheme, Path,
// Body, UserHostAddress, Headers), Response with Response.AsJson (camelCase names), WithStatusCode/WithHeader,
// HttpStatusCode, DefaultNancyBootstrapper with its Before/After pipelines, IStatusCodeHandler, Stream.AsString().
// NancyEngine runs one request through them: Before (a non-null Response ends it), the module route matched by method
// and path, After, then the first status code handler that takes the answer's status.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    /// <summary>
    /// Only five codes are named here, while Nancy's HttpStatusCode names the full set of HTTP
    /// statuses.
    /// </summary>
    public enum HttpStatusCode { OK = 200, NoContent = 204, Forbidden = 403, NotFound = 404, InternalServerError = 500 }

    public class Url
    {
        public string Scheme { get; internal set; }
    }

    public class RequestHeaders
    {
        private readonly NameValueCollection _headers;
        internal RequestHeaders(NameValueCollection headers) { _headers = headers; }
        public IEnumerable<string> this[string name] => _headers.GetValues(name) ?? new string[0];
    }

    public class Request
    {
        internal string Method;
        public Url Url { get; internal set; }
        public string Path { get; internal set; }
        public Stream Body { get; internal set; }
        public string UserHostAddress { get; internal set; }
        public RequestHeaders Headers { get; internal set; }
    }

    public class Response
    {
        internal HttpStatusCode StatusCode = HttpStatusCode.OK;
        internal string ContentType;
        internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        internal string Body = "";

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };
    }

    public static class ResponseExtensions
    {
        public static Response WithStatusCode(this Response response, HttpStatusCode statusCode)
        {
            response.StatusCode = statusCode;
            return response;
        }

        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }
    }

    public interface IResponseFormatter { }

    public static class FormatterExtensions
    {
        private static readonly JsonSerializerSettings CamelCase = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        public static Response AsJson<TModel>(this IResponseFormatter formatter, TModel model) => Json(model);

        internal static Response Json(object model, JsonSerializerSettings settings = null) =>
            new Response { ContentType = "application/json; charset=utf-8", Body = JsonConvert.SerializeObject(model, settings ?? CamelCase) };
    }

    public class NancyContext
    {
        public Request Request { get; internal set; }
        public Response Response { get; set; }
    }

    public abstract class NancyModule : IResponseFormatter
    {
        internal readonly Dictionary<string, Func<dynamic, dynamic>> Routes = new Dictionary<string, Func<dynamic, dynamic>>(StringComparer.OrdinalIgnoreCase);
        internal NancyContext Context;

        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
        }

        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public Request Request => Context.Request;
        public IResponseFormatter Response => this;

        /// <summary>
        /// Routes are literal paths keyed by method and path, with trailing slashes dropped, so
        /// "/status/" and "/status" meet. A Nancy pattern such as {id} captures nothing here and
        /// matches only as that exact text.
        /// </summary>
        internal static string Key(string method, string path) => method + " " + (path.TrimEnd('/').Length == 0 ? "/" : path.TrimEnd('/'));

        public class RouteBuilder
        {
            private readonly string _method;
            private readonly NancyModule _module;
            internal RouteBuilder(string method, NancyModule module) { _method = method; _module = module; }
            public Func<dynamic, dynamic> this[string path] { set { _module.Routes[Key(_method, path)] = value; } }
        }
    }

    public class DefaultNancyBootstrapper
    {
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }

        internal IPipelines Initialise()
        {
            var pipelines = new Pipelines();
            ApplicationStartup(new TinyIoCContainer(), pipelines);
            return pipelines;
        }
    }

    internal class NancyEngine
    {
        private readonly IPipelines _pipelines;
        private readonly Dictionary<string, Type> _routes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly IStatusCodeHandler[] _statusCodeHandlers;

        internal NancyEngine(DefaultNancyBootstrapper bootstrapper)
        {
            _pipelines = (bootstrapper ?? new DefaultNancyBootstrapper()).Initialise();
            foreach (var type in global::Owin.TypeScan.Find(typeof(NancyModule)))
                foreach (var key in ((NancyModule)Activator.CreateInstance(type)).Routes.Keys)
                    _routes[key] = type;
            _statusCodeHandlers = global::Owin.TypeScan.Find(typeof(IStatusCodeHandler)).Select(t => (IStatusCodeHandler)Activator.CreateInstance(t)).ToArray();
        }

        internal void Handle(NancyContext context)
        {
            try
            {
                context.Response = _pipelines.BeforeRequest.Invoke(context) ?? Dispatch(context);
                foreach (var item in _pipelines.AfterRequest.Items) item(context);
            }
            catch (Exception)
            {
                // Any exception becomes a bare 500 with an empty body. Nancy would first run its
                // OnError pipeline, which IPipelines here does not have.
                context.Response = HttpStatusCode.InternalServerError;
            }
            _statusCodeHandlers.FirstOrDefault(h => h.HandlesStatusCode(context.Response.StatusCode, context))?.Handle(context.Response.StatusCode, context);
        }

        private Response Dispatch(NancyContext context)
        {
            var key = NancyModule.Key(context.Request.Method, context.Request.Path);
            if (!_routes.TryGetValue(key, out var type))
            {
                // Nancy answers OPTIONS itself for a path that has routes, naming their methods in Allow.
                var path = key.Substring(key.IndexOf(' '));
                var allow = string.Join(", ", _routes.Keys.Where(k => k.EndsWith(path, StringComparison.OrdinalIgnoreCase)).Select(k => k.Split(' ')[0]));
                return context.Request.Method == "OPTIONS" && allow.Length > 0 ? new Response().WithHeader("Allow", allow) : HttpStatusCode.NotFound;
            }
            var module = (NancyModule)Activator.CreateInstance(type);
            module.Context = context;
            // The route gets null as its parameters, where Nancy passes a dynamic dictionary of
            // the captured path segments.
            object result = module.Routes[key](null);
            return result as Response ?? (result is HttpStatusCode code ? code : FormatterExtensions.Json(result));
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        public static string AsString(this Stream stream)
        {
            stream.Position = 0;
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>
    /// An empty class: unlike TinyIoC's container, it offers no way to register or resolve
    /// anything.
    /// </summary>
    public sealed class TinyIoCContainer { }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; set; }
        AfterPipeline AfterRequest { get; set; }
    }

    internal class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; set; } = new BeforePipeline();
        public AfterPipeline AfterRequest { get; set; } = new AfterPipeline();
    }

    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> _items = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> item)
        {
            pipeline._items.Add(item);
            return pipeline;
        }

        internal Response Invoke(NancyContext context) => _items.Select(item => item(context)).FirstOrDefault(response => response != null);
    }

    public class AfterPipeline
    {
        internal readonly List<Action<NancyContext>> Items = new List<Action<NancyContext>>();
        public void AddItemToEndOfPipeline(Action<NancyContext> item) => Items.Add(item);
    }
}
