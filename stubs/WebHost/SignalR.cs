// Stand-in for the SignalR 2 server (Microsoft.AspNet.SignalR): Hub with Clients.All, HubException, GlobalHost,
// HubConfiguration and the /signalr path that MapSignalR adds, over the long polling transport of a SignalR 2 client:
//   GET  /signalr/negotiate                 -> {ConnectionId, ConnectionToken, ProtocolVersion: the clientProtocol
//                                              asked for, TryWebSockets: false, timeouts}, a new connected client
//   GET  /signalr/connect?connectionToken=T -> {C, S: 1, M: []}, the client's transport is set up; C is the number of
//                                              messages broadcast so far, the cursor that the client then polls with
//   POST /signalr/send?connectionToken=T    body {H: hub, M: method, A: [args], I: id} (JSON, or form field data=)
//                                           -> {I, R: result} or {I, E: error}; a new hub instance runs the method
//   GET  /signalr/poll?connectionToken=T    -> {C, M: [{H, M, A}, ...]}, what Clients.All sent to this client; with
//                                              none queued it waits up to GlobalHost.Configuration.KeepAlive
//   (/signalr/start answers {Response: "started"}, /signalr/abort drops the client and ends its waiting poll)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Nancy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubException : Exception
    {
        public HubException(string message) : base(message) { }
    }

    public class HubConfiguration
    {
        public bool EnableJavaScriptProxies { get; set; }
    }

    public class DefaultConfigurationManager
    {
        public TimeSpan? KeepAlive { get; set; }
    }

    public static class GlobalHost
    {
        public static DefaultConfigurationManager Configuration { get; } = new DefaultConfigurationManager();
    }

    public abstract class Hub
    {
        public IHubCallerConnectionContext<dynamic> Clients { get; internal set; }
    }

    internal class HubDispatcher
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        private readonly ConcurrentDictionary<string, BlockingCollection<object>> _connections = new ConcurrentDictionary<string, BlockingCollection<object>>();
        private readonly Type[] _hubs = global::Owin.TypeScan.Find(typeof(Hub)).ToArray();
        private long _broadcasts;

        internal void Broadcast(object message)
        {
            lock (_connections)
            {
                _broadcasts++;
                foreach (var queue in _connections.Values) queue.Add(message);
            }
        }

        internal Response Handle(string path, NameValueCollection query, string body)
        {
            var token = query["connectionToken"] ?? "";
            switch (path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase) ? path.Substring(9).TrimEnd('/').ToLowerInvariant() : null)
            {
                case "negotiate":
                    var id = Guid.NewGuid().ToString();
                    _connections[id] = new BlockingCollection<object>();
                    return Json(new
                    {
                        Url = "/signalr", ConnectionId = id, ConnectionToken = id, ProtocolVersion = query["clientProtocol"], TryWebSockets = false,
                        DisconnectTimeout = 30, ConnectionTimeout = 110, TransportConnectTimeout = 5, LongPollDelay = 0
                    });
                case "start":
                    return Json(new { Response = "started" });
                case "abort":
                    // A poll still waiting for this client returns at once.
                    lock (_connections)
                        if (_connections.TryRemove(token, out var aborted)) aborted.CompleteAdding();
                    return Json(new { });
                case "connect":
                    _connections.GetOrAdd(token, _ => new BlockingCollection<object>());
                    return Json(new { C = _broadcasts.ToString(), S = 1, M = new object[0] });
                case "poll":
                    var queue = _connections.GetOrAdd(token, _ => new BlockingCollection<object>());
                    var messages = new List<object>();
                    if (queue.TryTake(out var first, GlobalHost.Configuration.KeepAlive ?? TimeSpan.Zero)) messages.Add(first);
                    while (queue.TryTake(out var next)) messages.Add(next);
                    return Json(new { C = _broadcasts.ToString(), M = messages });
                case "send":
                    return Json(Invoke(JObject.Parse(body.StartsWith("data=") ? Uri.UnescapeDataString(body.Substring(5).Replace('+', ' ')) : body)));
            }
            return HttpStatusCode.NotFound;
        }

        private object Invoke(JObject call)
        {
            var id = (string)call["I"];
            var args = (JArray)call["A"] ?? new JArray();
            var hubType = _hubs.FirstOrDefault(t => string.Equals(t.Name, (string)call["H"], StringComparison.OrdinalIgnoreCase));
            var method = hubType?.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
            if (method == null)
                return new { I = id, E = $"'{call["M"]}' method could not be resolved on hub '{call["H"]}'." };
            try
            {
                var hub = (Hub)Activator.CreateInstance(hubType);
                hub.Clients = (IHubCallerConnectionContext<dynamic>)new HubCallerContext(hubType.Name, this);
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                return new { I = id, R = method.Invoke(hub, values) };
            }
            catch (TargetInvocationException ex) when (ex.InnerException is HubException)
            {
                return new { I = id, E = ex.InnerException.Message };
            }
            catch (Exception)
            {
                return new { I = id, E = $"There was an error invoking Hub method '{hubType.Name}.{method.Name}'." };
            }
        }

        private static Response Json(object model) => FormatterExtensions.Json(model, Settings);
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubCallerConnectionContext<T>
    {
        T All { get; }
    }

    internal class HubCallerContext : IHubCallerConnectionContext<object>
    {
        internal HubCallerContext(string hub, HubDispatcher dispatcher) { All = new ClientProxy(hub, dispatcher); }
        public object All { get; }
    }

    /// <summary>Clients.All.name(args) queues {H, M: name, A: args} for every connected client.</summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly string _hub;
        private readonly HubDispatcher _dispatcher;
        internal ClientProxy(string hub, HubDispatcher dispatcher) { _hub = hub; _dispatcher = dispatcher; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            _dispatcher.Broadcast(new { H = _hub, M = binder.Name, A = args });
            result = null;
            return true;
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            app.Properties[typeof(HubConfiguration).FullName] = configuration;
            return app;
        }
    }
}
