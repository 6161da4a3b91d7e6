// Stand-in for two servers that cannot be had here, in one program on 127.0.0.1:
//  - the booking site's API as the agent (002, 004) calls it: POST /web-api/booking/bso, POST /logs/booking/zip and
//    GET /health-checking/check, with the login page that a request without a known session is redirected to
//    (POST /login opens a session and answers its cookie, which is what a page hands the agent through /setToken);
//  - the Pochtabank culture anti-fraud API as 011 calls it: POST /dbo/cultureantifraudservice/api/v1/validation.
// Usage: mono Veltelix.Stubs.Servers.exe PORT   (zips are stored in ./uploads)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Veltelix.Stubs.Servers
{
    internal static class Program
    {
        private static readonly ConcurrentDictionary<string, DateTime> Sessions = new ConcurrentDictionary<string, DateTime>();
        private static readonly ConcurrentDictionary<string, int> AcceptedRrns = new ConcurrentDictionary<string, int>();
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly string Uploads = Path.GetFullPath("uploads");
        private static int _lastBlank;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Veltelix.Stubs.Servers.exe PORT");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Listening on {listener.Prefixes.Single()}; uploads go to {Uploads}");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 200;
            string type = "application/json; charset=utf-8", body;
            try
            {
                byte[] input;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); input = ms.ToArray(); }
                var path = req.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                bool needsSession = path == "/web-api/booking/bso" || path == "/logs/booking/zip";
                if (needsSession && req.HttpMethod == "POST" && !HasSession(req))
                {
                    status = 302;
                    ctx.Response.Redirect(new Uri(req.Url, "/login?returnUrl=" + Uri.EscapeDataString(req.Url.AbsolutePath)).AbsoluteUri);
                    body = "";
                }
                else switch (req.HttpMethod + " " + path)
                {
                    case "GET /health-checking/check":
                        type = "text/plain; charset=utf-8";
                        body = "Healthy =)";
                        break;
                    case "GET /login":
                        type = "text/html; charset=utf-8";
                        body = "<html><body><h1>Вход</h1><form method=\"post\" action=\"/login\"><button>Войти</button></form></body></html>";
                        break;
                    case "POST /login":
                        var session = Guid.NewGuid().ToString("N");
                        Sessions[session] = DateTime.Now;
                        ctx.Response.AppendHeader("Set-Cookie", $"session={session}; path=/");
                        type = "text/plain; charset=utf-8";
                        body = $"session={session}";
                        break;
                    case "POST /web-api/booking/bso":
                        // The agent sends {id: N} with the key unquoted; Json.NET reads that.
                        int ticketId = (int)JObject.Parse(Encoding.UTF8.GetString(input))["id"];
                        // Ticket ids start at 1; any other id names no ticket, and the error answers 500 with its message.
                        if (ticketId < 1) throw new ArgumentException($"Билет {ticketId} не найден");
                        int blank = Interlocked.Increment(ref _lastBlank);
                        Console.WriteLine($"  blank {blank} for ticket {ticketId}");
                        body = JsonConvert.SerializeObject(new { id = blank, number = blank, series = "АА", creationDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
                        break;
                    case "POST /logs/booking/zip":
                        body = StoreZip(input, req.ContentType);
                        break;
                    case "POST /dbo/cultureantifraudservice/api/v1/validation":
                        body = Validate(req, input);
                        break;
                    default:
                        status = 404;
                        body = JsonConvert.SerializeObject(new { message = "Not found" });
                        break;
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = JsonConvert.SerializeObject(new { message = ex.Message });
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} -> {status} {(body.Length > 200 ? "" : body)}");
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>A request is logged in when one of its cookies is a session that POST /login opened.</summary>
        private static bool HasSession(HttpListenerRequest req)
        {
            return (req.Headers["Cookie"] ?? "").Split(';', ',').Select(c => c.Trim())
                .Any(c => c.StartsWith("session=") && Sessions.ContainsKey(c.Substring(8)));
        }

        /// <summary>Takes the multipart part named "file", checks that it is a zip and stores it under its own file name.</summary>
        private static string StoreZip(byte[] input, string contentType)
        {
            var boundary = "--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            // Latin-1 maps each byte to one char, so the file's bytes survive the split unchanged.
            foreach (var part in Latin1.GetString(input).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0 || !Regex.IsMatch(part.Substring(0, headEnd), "name=\"?file\"?(;|\r|$)", RegexOptions.Multiline)) continue;
                var data = Latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6));
                var name = Regex.Match(part.Substring(0, headEnd), "filename=\"?([^\";\r\n]+)").Groups[1].Value.Replace('\\', '/');
                int entries;
                using (var zip = new ZipArchive(new MemoryStream(data))) entries = zip.Entries.Count;
                Directory.CreateDirectory(Uploads);
                var file = Path.Combine(Uploads, $"{DateTime.Now:yyyyMMdd-HHmmss}-{(name == "" ? "logs.zip" : Path.GetFileName(name))}");
                File.WriteAllBytes(file, data);
                Console.WriteLine($"  stored {file}: {data.Length} bytes, {entries} entries");
                return JsonConvert.SerializeObject(new { file = Path.GetFileName(file), size = data.Length, entries });
            }
            throw new InvalidDataException("В запросе нет файла \"file\"");
        }

        /// <summary>Refuses an empty buyer, rrn or event id, and an rrn accepted before.</summary>
        private static string Validate(HttpListenerRequest req, byte[] input)
        {
            int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = JObject.Parse(Encoding.UTF8.GetString(input));
            string reason = null;
            if (string.IsNullOrWhiteSpace((string)request["buyer"])) reason = "Не указан покупатель";
            else if (string.IsNullOrWhiteSpace((string)request["rrn"])) reason = "Не указан RRN";
            else if (string.IsNullOrWhiteSpace((string)request["eventId"])) reason = "Не указано мероприятие";
            else if (!AcceptedRrns.TryAdd((string)request["rrn"], now)) reason = $"RRN {request["rrn"]} уже был принят {DateTimeOffset.FromUnixTimeSeconds(AcceptedRrns[(string)request["rrn"]]).LocalDateTime:yyyy-MM-dd HH:mm:ss}";
            Console.WriteLine($"  online={req.QueryString["online"]} {request.ToString(Formatting.None)}");
            return JsonConvert.SerializeObject(new { result = reason == null ? "ACCEPTED" : "REJECTED", reason, createDt = now });
        }
    }
}
