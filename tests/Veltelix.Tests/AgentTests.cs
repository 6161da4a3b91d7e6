/*
 * Starts the agent once for every class in the Agent collection and drives it over HTTP from
 * loopback. AgentFixture picks two free ports and writes a one-day self-signed certificate pair
 * for the https port. It then hosts Startup on both ports and removes the pair on disposal. Send
 * issues a GET when no body is given and a POST of JSON otherwise, and Json parses whatever body
 * comes back. The tests read agent state through /heartbeat, which hands back pending events and
 * empties the queue, and through the Mock printer's ribbon file, which only grows, so each test
 * first drains events or notes the ribbon's length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Veltelix.Booking.AgentService;
using Xunit;

namespace Veltelix.Tests
{
    /// <summary>
    /// The agent as Program starts it: Runner builds the Application (App.config: Mock receipt printer, DualConnector terminal)
    /// and WebApp.Start&lt;Startup&gt; serves it, here on free 127.0.0.1 ports, http and https.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so HttpsPort is already set when it
        /// names the certificate files below.
        /// </summary>
        public readonly int HttpPort = FreePort(), HttpsPort = FreePort();
        private readonly IDisposable _webApp;
        private static readonly string CertDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
        /// <summary>
        /// One client serves every request; the callback accepts any server certificate because the
        /// https port serves the self-signed pair made at startup.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

        public AgentFixture()
        {
            // Mono's HttpListener takes the https port's certificate pair from ~/.config/.mono/httplistener.
            Directory.CreateDirectory(CertDir);
            // The key goes to a temporary PEM named after the port and is converted into the PVK
            // file beside the DER certificate. The PEM is then deleted, leaving only the
            // port-named .cer and .pvk pair.
            var key = Path.Combine(CertDir, HttpsPort + ".pem");
            PrintingTests.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout {key} -outform DER -out {CertPath(".cer")}");
            PrintingTests.Run("openssl", $"rsa -in {key} -outform PVK -pvk-none -out {CertPath(".pvk")}");
            File.Delete(key);
            // Built only for what its constructor sets up; the instance is not kept.
            new Runner();
            // The host listens on both URLs until Dispose releases it.
            _webApp = WebApp.Start<Startup>(new StartOptions { Urls = { $"http://127.0.0.1:{HttpPort}/", $"https://127.0.0.1:{HttpsPort}/" } });
        }

        private string CertPath(string extension) => Path.Combine(CertDir, HttpsPort + extension);

        /// <summary>
        /// Binding port 0 lets the OS choose a free port; the listener is stopped right away so the
        /// caller can bind that number itself.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A null body makes a GET; any other body, even an empty string as openShift and
        /// cancelPrinting are sent, makes a POST with JSON content type. The call blocks on the
        /// result and returns the response whatever its status.
        /// </summary>
        public HttpResponseMessage Send(string path, string body = null, string origin = null, bool https = false)
        {
            var url = https ? $"https://127.0.0.1:{HttpsPort}{path}" : $"http://127.0.0.1:{HttpPort}{path}";
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            return Client.SendAsync(request).Result;
        }

        /// <summary>
        /// The body is parsed whatever the status, so a non-JSON answer throws here rather than
        /// failing an assertion.
        /// </summary>
        public JToken Json(string path, string body = null, bool https = false) => JToken.Parse(Send(path, body, https: https).Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            // The host is stopped before the certificate files it serves from are deleted.
            _webApp.Dispose();
            File.Delete(CertPath(".cer"));
            File.Delete(CertPath(".pvk"));
        }
    }

    /// <summary>
    /// Every class in this collection shares the one AgentFixture, and xUnit does not run them in
    /// parallel, so the event queue, ribbon and printer settings are never touched by two tests at
    /// once.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }

    [Collection("Agent")]
    public class AgentTests
    {
        /// <summary>
        /// The message text the agent puts in a KktError event when it rejects a receipt model.
        /// </summary>
        private const string InvalidInput = "Указаны невалидные параметры для операции";
        private readonly AgentFixture _agent;
        /// <summary>
        /// The Mock printer appends each receipt's text here; before the first print the file does
        /// not exist, so RibbonText gives an empty string.
        /// </summary>
        private static readonly string Ribbon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mock-receipt-ribbon.txt");

        public AgentTests(AgentFixture agent) { _agent = agent; }

        /// <summary>
        /// Each call returns the events gathered since the last one and leaves the queue empty, as
        /// the Assert.Empty checks after a Heartbeat show.
        /// </summary>
        private JArray Heartbeat() => (JArray)_agent.Json("/heartbeat")["result"];

        private string RibbonText() => File.Exists(Ribbon) ? File.ReadAllText(Ribbon) : "";

        [Fact]
        public void StatusRoutes_AnswerTheVersionAndRunning()
        {
            // Both status routes answer with the version of the assembly Runner lives in.
            var version = typeof(Runner).Assembly.GetName().Version.ToString();
            Assert.Equal(version, (string)_agent.Json("/")["running"]);
            Assert.Equal(version, (string)_agent.Json("/getBookingAgentStatus")["running"]);
            Assert.Equal("RUNNING", (string)_agent.Json("/agent/status")["result"]);
        }

        [Theory]
        [InlineData(false, 14972)]
        [InlineData(true, 14973)]
        public void AgentPort_FollowsTheScheme(bool https, int port)
        {
            // The route answers a port for the request's scheme (14972 for http, 14973 for https),
            // not the free ports the fixture listens on.
            Assert.Equal(port, (int)_agent.Json("/agent/port", https: https)["result"]);
        }

        [Fact]
        public void SetToken_MakesTokenIsset()
        {
            Assert.Equal(HttpStatusCode.NoContent, _agent.Send("/setToken", "{\"token\":\"session=abc; lang=ru\"}").StatusCode);
            Assert.True((bool)_agent.Json("/tokenIsset")["result"]);
        }

        [Fact]
        public void ReceiptRoutes_PrintOnTheMockPrinter()
        {
            Assert.Equal("Running", (string)_agent.Json("/receiptService/status")["result"]);
            // Login with a cash limit and an open shift come first; the Heartbeat then clears
            // their events, and the ribbon length marks where this sale's text will start.
            _agent.Send("/receiptService/operatorLogin", "{\"operatorName\":\"Иванова\",\"operatorInn\":\"7700000000\",\"cashLimit\":100000}");
            _agent.Send("/receiptService/openShift", "");
            Heartbeat();
            var printed = RibbonText().Length;

            _agent.Send("/receiptService/printSellReceipt", "{\"eventTitle\":\"Щелкунчик\",\"eventDate\":\"2026-12-20 19:00\",\"paymentSum\":1500,\"paymentType\":\"Electronically\"," +
                "\"ticketsInOrder\":[{\"ticketType\":\"Партер\",\"rowNumber\":\"3\",\"seatNumber\":\"7\",\"price\":1500,\"barcodeKey\":\"4600001\",\"qrCodeKey\":\"Q-4600001\"}]}");

            // Only text appended after the sale is searched, so an earlier receipt with the same
            // title cannot satisfy the check.
            Assert.Contains("Щелкунчик", RibbonText().Substring(printed));
            // A successful print leaves no event behind.
            Assert.Empty(Heartbeat());
        }

        [Theory]
        [InlineData("operatorLogin", "{\"operatorName\":\"\",\"operatorInn\":\"1\"}")]
        [InlineData("printSellReceipt", "{\"eventTitle\":\"Щелкунчик\",\"eventDate\":\"\",\"paymentSum\":10}")]
        [InlineData("printReturnReceipt", "{\"eventTitle\":\"Щелкунчик\",\"eventDate\":\"2026-12-20\",\"paymentSum\":10,\"ticketsInOrder\":[{\"ticketType\":\"Партер\",\"price\":-1}]}")]
        [InlineData("setCashOutcome", "{\"sum\":-1}")]
        public void InvalidReceiptModel_PrintsNothingAndBecomesKktError(string route, string model)
        {
            // Clears events left by earlier tests, so Single below sees only this request's event.
            Heartbeat();
            var before = RibbonText();

            // Each row breaks one rule (empty operator name, empty event date, negative ticket
            // price, negative sum), yet the route still answers 204. The rejection shows only as
            // one KktError event and an unchanged ribbon.
            Assert.Equal(HttpStatusCode.NoContent, _agent.Send("/receiptService/" + route, model).StatusCode);

            Assert.Equal(before, RibbonText());
            var events = Heartbeat();
            Assert.Equal("KktError", (string)events.Single()["type"]);
            Assert.Equal(InvalidInput, (string)events.Single()["data"]["message"]);
            // The event was delivered once and then removed.
            Assert.Empty(Heartbeat());
        }

        private const string CashOrder = "{\"eventTitle\":\"Щелкунчик\",\"eventDate\":\"2026-12-20 19:00\",\"paymentSum\":1500,\"paymentType\":\"Cash\"," +
            "\"ticketsInOrder\":[{\"ticketType\":\"Партер\",\"price\":1500,\"barcodeKey\":\"4600002\",\"qrCodeKey\":\"Q-4600002\"}]}";

        // The Mock drawer holds no cash, so with a limit of 1000 a cash sale, refund or deposit of 1500 is refused.
        [Theory]
        [InlineData("operatorLogin", "{")]
        [InlineData("closeShift", "{")]
        [InlineData("printSellReceipt", CashOrder)]
        [InlineData("printReturnReceipt", CashOrder)]
        [InlineData("setCashIncome", "{\"sum\":1500}")]
        public void FailedReceiptOperation_AnswersServerError(string route, string body)
        {
            // Each row starts from a login with a limit of 1000 and an open shift. The "{" bodies
            // are not valid JSON, and the others are the refused cash operations; unlike an
            // invalid model these answer 500.
            _agent.Send("/receiptService/operatorLogin", "{\"operatorName\":\"Иванова\",\"operatorInn\":\"7700000000\",\"cashLimit\":1000}");
            _agent.Send("/receiptService/openShift", "");

            Assert.Equal(HttpStatusCode.InternalServerError, _agent.Send("/receiptService/" + route, body).StatusCode);
            // Drains the events the failure raised, so later tests start from an empty queue.
            Heartbeat();
        }

        [Fact]
        public void ReceiptHub_ChangeSessionInfo_ReachesPollingClients()
        {
            // Raw SignalR over plain HTTP: negotiate hands out a connection token and send posts
            // one hub invocation. The answer echoes the invocation id in I, with E null when the
            // hub method did not fail.
            var token = (string)_agent.Json("/signalr/negotiate")["ConnectionToken"];

            var answer = _agent.Json("/signalr/send?connectionToken=" + token, "{\"H\":\"ReceiptPrintingHub\",\"M\":\"ChangeSessionInfo\",\"A\":[{\"ShiftIsOpened\":true,\"CashLimit\":250}],\"I\":\"7\"}");
            Assert.Equal("7", (string)answer["I"]);
            Assert.Null(answer["E"]);

            // Polling with the same token returns the message the hub pushed to clients under the
            // client method name, carrying the argument as sent. CashLimit is read as double
            // because it comes back as a JSON number.
            var message = _agent.Json("/signalr/poll?connectionToken=" + token)["M"].Single();
            Assert.Equal("changeOperatorSessionInfo", (string)message["M"]);
            Assert.True((bool)message["A"][0]["ShiftIsOpened"]);
            Assert.Equal(250, (double)message["A"][0]["CashLimit"]);
        }

        [Fact]
        public void OnlyLocalhostIsServed()
        {
            // The socket is bound to the given source address before connecting, so the agent sees
            // the request come from it. A single Receive of up to 4096 bytes is kept, and the
            // assertions look only at its status line.
            string Raw(string source)
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Parse(source), 0));
                    socket.Connect(IPAddress.Loopback, _agent.HttpPort);
                    socket.Send(Encoding.ASCII.GetBytes($"GET /agent/status HTTP/1.1\r\nHost: 127.0.0.1:{_agent.HttpPort}\r\nConnection: close\r\n\r\n"));
                    var buffer = new byte[4096];
                    return Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
                }
            }

            Assert.StartsWith("HTTP/1.1 200", Raw("127.0.0.1"));
            // Both connections reach the same listener over loopback and only the source address
            // differs; the second address is refused with 403.
            Assert.StartsWith("HTTP/1.1 403", Raw("127.0.0.2"));
        }

        [Theory]
        [InlineData("/agent/status", HttpStatusCode.OK)]
        [InlineData("/no/such/route", HttpStatusCode.NotFound)]
        public void Answers_CarryCorsHeadersForTheOrigin(string path, HttpStatusCode status)
        {
            // A matched route and an unmatched one both echo the request's Origin and allow
            // credentials, so the CORS headers are added even to a 404.
            var response = _agent.Send(path, origin: "https://tickets.example");

            Assert.Equal(status, response.StatusCode);
            Assert.Equal("https://tickets.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        }
    }
}
