/*
 * Prints tickets through the shared agent onto a cups-pdf queue and checks the outcome three ways:
 * the events read from /heartbeat, the agent's unprinted count, and the codes read back from the
 * PDFs. BookingServerFixture runs the booking server from stubs/Servers in this process and points
 * UrlHelper at it, so shift mode can obtain blanks from it after logging in. Tests that switch the
 * printer, shift mode or BSO range set them back in finally, since the agent outlives each test.
 * The last tests build a separate PrintingService to check when SetBsoConfig stops printing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Veltelix.Booking.AgentService;
using Veltelix.Booking.AgentService.Controllers;
using Veltelix.Booking.Core;
using Veltelix.Booking.Core.Helpers;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.VeltelixApi;
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Barcodes;
using Veltelix.TicketGenerator.Config;
using Xunit;

namespace Veltelix.Tests
{
    /// <summary>
    /// The booking server stand-in (stubs/Servers, run from its exe in this process) on a free port. The agent reads its
    /// `server` and `http` settings once, into UrlHelper; the test host's command line and config carry neither, so
    /// the stand-in's address is put where those settings land.
    /// </summary>
    public class BookingServerFixture
    {
        public readonly string BaseUrl;

        public BookingServerFixture()
        {
            var port = AgentFixture.FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            // The exe is loaded as an assembly and its entry point runs on a background thread
            // with the port as its only argument, so the server runs here without keeping the test
            // process alive.
            var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Veltelix.Stubs.Servers.exe")).EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString() } })) { IsBackground = true }.Start();
            // Forcing UrlHelper's static constructor first means its own reading of the settings
            // is over before the fields are overwritten; if it ran later, it would put its values
            // back.
            RuntimeHelpers.RunClassConstructor(typeof(UrlHelper).TypeHandle);
            // The protocol and the //host:port base together form the server's URL.
            typeof(UrlHelper).GetField("_protocol", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "http:");
            typeof(UrlHelper).GetField("_baseUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "//127.0.0.1:" + port);
        }

        /// <summary>A session cookie from the stand-in's login, as a page hands it to /setToken.</summary>
        public string Login()
        {
            // The server starts on its own thread, so the first posts may fail to connect. Each
            // failure surfaces from .Result as an AggregateException and is retried after 100 ms
            // while i < 50, and the 51st failure propagates. The answer body is returned as the
            // cookie.
            using (var client = new HttpClient())
                for (var i = 0; ; i++)
                    try { return client.PostAsync(BaseUrl + "/login", new StringContent("")).Result.Content.ReadAsStringAsync().Result; }
                    catch (AggregateException) when (i < 50) { Thread.Sleep(100); }
        }
    }

    [Collection("Agent")]
    public class PrintingTests : IClassFixture<BookingServerFixture>
    {
        /// <summary>
        /// One layout serves every ticket: a text line from EventTitle and SeatInfo, a Code128
        /// barcode of Barcode and a QR code of QR, each placeholder filled from the ticket's own
        /// fields.
        /// </summary>
        private static readonly string Layout = ElementsConfigSerializer.Serialize(new TicketRenderingConfig
        {
            Width = 150, Height = 80, CalibrateX = 1, CalibrateY = 1,
            Elements = new[]
            {
                new Element { X = 5, Y = 5, Text = new TextElementData { Color = "Black", Font = "DejaVu Sans", FontSize = 12, Value = "{{EventTitle}} {{SeatInfo}}" } },
                new Element { X = 5, Y = 40, Barcode = new BarcodeElementData { Width = 60, Height = 15, Type = BarcodeType.Code128b, Value = "{{Barcode}}" } },
                new Element { X = 100, Y = 20, QR = new QRElementData { Width = 30, Value = "{{QR}}" } }
            }
        });
        private const string Pdf = "PDF";
        private readonly AgentFixture _agent;
        private readonly BookingServerFixture _server;

        public PrintingTests(AgentFixture agent, BookingServerFixture server)
        {
            _agent = agent;
            _server = server;
            // xUnit makes a new instance per test, so this drains earlier tests' events before
            // each test and WaitFor sees only its own.
            _agent.Json("/heartbeat");
        }

        // Ticket numbers unique to this run, so that PDFs of other runs are told apart.
        private static string[] Numbers(int count)
        {
            // The last eight digits of the current ticks with the index appended; for example, run
            // 12345678 and count 2 give 123456781 and 123456782.
            var run = DateTime.Now.Ticks % 100000000;
            return Enumerable.Range(1, count).Select(i => $"{run}{i}").ToArray();
        }

        /// <summary>
        /// Each ticket's barcode is its number and its QR key is Q plus the number; id 100 + i
        /// names the server-side ticket the blank is requested for.
        /// </summary>
        private static JArray Tickets(string[] numbers) => new JArray(numbers.Select((number, i) => new JObject
        {
            ["ticket"] = new JObject { ["EventTitle"] = "Щелкунчик", ["Number"] = number, ["SeatInfo"] = $"Ряд 3 место {i + 1}", ["Barcode"] = number, ["QR"] = "Q" + number },
            ["printingConfiguration"] = Layout, ["orderNumber"] = i, ["id"] = 100 + i
        }));

        private void Print(params string[] numbers) => Print(Tickets(numbers));

        /// <summary>
        /// The route answers 204, and the outcome arrives later as heartbeat events, which is why
        /// the tests wait for them.
        /// </summary>
        private void Print(JArray tickets) =>
            Assert.Equal(HttpStatusCode.NoContent, _agent.Send("/printTickets", new JObject { ["tickets"] = tickets }.ToString()).StatusCode);

        private List<JToken> WaitFor(Func<List<JToken>, bool> done)
        {
            var events = new List<JToken>();
            // Heartbeat empties the queue on each call, so events are collected across polls every
            // 100 ms for up to 30 seconds. On timeout the assertion message lists what did arrive.
            for (var watch = Stopwatch.StartNew(); !done(events) && watch.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
                events.AddRange(_agent.Json("/heartbeat")["result"]);
            Assert.True(done(events), "events: " + string.Join(", ", events));
            return events;
        }

        private static IEnumerable<JToken> OfType(IEnumerable<JToken> events, string type) => events.Where(e => (string)e["type"] == type);

        private int Unprinted() => (int)_agent.Json("/getUnprintedTicketCount")["result"];

        // The codes on the pages of the PDFs that cups-pdf wrote since `since`, read back with pdftoppm and zbarimg (the
        // renderer draws text as paths, so pdftotext finds none).
        private static HashSet<string> PdfCodes(DateTime since)
        {
            var codes = new HashSet<string>();
            // cups-pdf writes into ~/PDF. Only files written since `since` are rendered, at 150
            // dpi, into a fresh temporary folder that is deleted afterwards.
            var dir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            var pages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            foreach (var pdf in Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles("*.pdf").Where(f => f.LastWriteTime >= since) : new FileInfo[0])
                Run("pdftoppm", $"-r 150 -png \"{pdf.FullName}\" {pages.FullName}/{pdf.Name}");
            // zbarimg prints one code a line; its stderr lines (no D-Bus) only add codes the assertion never asks for.
            foreach (var png in pages.GetFiles("*.png"))
                codes.UnionWith(Run("zbarimg", $"-q --raw \"{png.FullName}\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            pages.Delete(true);
            return codes;
        }

        /// <summary>
        /// Stdout is read to the end before stderr, and the two are returned joined; the caller
        /// gets text only, not the exit code.
        /// </summary>
        internal static string Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Printers_ListCupsAndSetPrinterSwitchesThePrintingService()
        {
            // A second cups-pdf queue to switch to.
            const string other = "VeltelixSecond";
            // -E enables the queue and lets it accept jobs; -v cups-pdf:/ sends its jobs to the
            // cups-pdf backend with that PPD.
            Run("lpadmin", $"-p {other} -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd");
            try
            {
                // Until a printer is set, the agent's selection is the system default printer.
                Assert.Equal(new PrinterSettings().PrinterName, (string)_agent.Json("/getSelectedPrinter")["result"]);
                Assert.Subset(new HashSet<string>(_agent.Json("/getPrinters")["result"].Select(p => (string)p)), new HashSet<string> { Pdf, other });

                _agent.Send("/setPrinter", "{\"printerName\":\"" + other + "\"}");
                Assert.Equal(other, (string)_agent.Json("/getSelectedPrinter")["result"]);
                // -W all lists completed jobs too, so the listing changes once the agent's job
                // reaches the second queue.
                var before = Run("lpstat", $"-W all -o {other}");
                Print(Numbers(1));
                WaitFor(e => OfType(e, "PrintComplete").Any());

                Assert.NotEqual(before, Run("lpstat", $"-W all -o {other}"));
            }
            finally
            {
                // Puts the agent back on the PDF queue before the second queue is removed.
                _agent.Send("/setPrinter", "{\"printerName\":\"" + Pdf + "\"}");
                Run("lpadmin", "-x " + other);
            }
        }

        [Fact]
        public void PrintTickets_PutsEachTicketWithItsCodesInThePdf()
        {
            // A second of margin before printing, so a PDF stamped at the very start still passes
            // the LastWriteTime filter.
            var since = DateTime.Now.AddSeconds(-1);
            var numbers = Numbers(2);

            Print(numbers);

            var complete = OfType(WaitFor(e => OfType(e, "PrintComplete").Count() == 2), "PrintComplete");
            // Completions arrive in the order the tickets were sent.
            Assert.Equal(numbers, complete.Select(c => (string)c["data"]["ticket"]["number"]));
            Assert.Equal(0, Unprinted());
            // The barcode reads as the number itself, while the QR code reads as a URL the agent
            // builds around the Q key.
            var expected = numbers.SelectMany(n => new[] { n, "http://tickets.example/ct?key=Q" + n }).ToList();
            var codes = new HashSet<string>();
            // The PDFs are re-read every half second until every expected code appears or 30
            // seconds pass, since the files may lag behind PrintComplete.
            for (var watch = Stopwatch.StartNew(); !expected.All(codes.Contains) && watch.Elapsed.TotalSeconds < 30; Thread.Sleep(500))
                codes = PdfCodes(since);
            Assert.Subset(codes, new HashSet<string>(expected));
        }

        [Fact]
        public void ShiftMode_TakesBlanksFromTheServerAndStopsPastTheFinalNumber()
        {
            var numbers = Numbers(2);
            // Shift mode needs the server session from Login; the route answers the new setting as
            // a JSON boolean.
            _agent.Send("/setToken", new JObject { ["token"] = _server.Login() }.ToString());
            Assert.True((bool)_agent.Json("/useBookingShift", "{\"useBookingShift\":true}"));
            try
            {
                // This range allows one blank: the first ticket takes it and the range is then
                // passed. ReachedFinalBso fires and the second ticket stays queued, hence
                // Unprinted 1.
                _agent.Send("/setConfig", "{\"currentBsoNumber\":1,\"finalBsoNumber\":1}");
                Print(numbers);

                var events = WaitFor(e => OfType(e, "ReachedFinalBso").Any());
                var ticket = OfType(events, "PrintComplete").Single()["data"]["ticket"];
                Assert.Equal(numbers[0], (string)ticket["number"]);
                // Series and blank number come from the server's blank, and the server gives bsoId
                // the same value as bsoNumber.
                Assert.Equal("АА", (string)ticket["series"]);
                Assert.True((int)ticket["bsoNumber"] >= 1);
                Assert.Equal((int)ticket["bsoNumber"], (int)ticket["bsoId"]);
                Assert.Equal(1, Unprinted());
            }
            finally
            {
                // Leaves shift mode, cancels the ticket still queued and clears the range with an
                // empty config.
                _agent.Send("/useBookingShift", "{\"useBookingShift\":false}");
                _agent.Send("/cancelPrinting", "");
                _agent.Send("/setConfig", "{}");
            }
        }

        [Fact]
        public void ShiftMode_BlankFailsForALaterTicketOnThePage_PrintsTheEarlierOne()
        {
            var since = DateTime.Now.AddSeconds(-1);
            var numbers = Numbers(2);
            var tickets = Tickets(numbers);
            ((JObject)tickets[1]).Remove("id"); // a ticket with no id names no ticket on the server, so it gets no blank
            _agent.Send("/setToken", new JObject { ["token"] = _server.Login() }.ToString());
            _agent.Send("/useBookingShift", "{\"useBookingShift\":true}");
            try
            {
                Print(tickets);

                // The first ticket gets its blank and prints, while the second gets none and
                // errors; the first still reaches the PDF and the second does not.
                var events = WaitFor(e => OfType(e, "PrintError").Any());
                Assert.Equal(numbers[0], (string)OfType(events, "PrintComplete").Single()["data"]["ticket"]["number"]);
                var codes = new HashSet<string>();
                for (var watch = Stopwatch.StartNew(); !codes.Contains(numbers[0]) && watch.Elapsed.TotalSeconds < 30; Thread.Sleep(500))
                    codes = PdfCodes(since);
                Assert.Contains(numbers[0], codes);
                Assert.DoesNotContain(numbers[1], codes);
            }
            finally
            {
                _agent.Send("/useBookingShift", "{\"useBookingShift\":false}");
            }
        }

        [Fact]
        public void BsoClient_ErrorStatusWithJsonBody_GivesNoBlank()
        {
            // A one-shot listener answers the blank request with 403 and a JSON message.
            // UrlHelper's base points at it for this test and is restored afterwards, so the
            // shared agent goes back to the booking server.
            var listener = new HttpListener();
            var port = AgentFixture.FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                var body = Encoding.UTF8.GetBytes("{\"message\":\"Нет доступа к бланкам\"}");
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            var baseUrl = typeof(UrlHelper).GetField("_baseUrl", BindingFlags.NonPublic | BindingFlags.Static);
            var serverUrl = baseUrl.GetValue(null);
            baseUrl.SetValue(null, "//127.0.0.1:" + port);
            try
            {
                var client = new VeltelixBsoClient();
                client.SetToken("session=abc");
                // The server's message arrives as the inner exception of what CreateBso throws.
                var error = Assert.ThrowsAny<Exception>(() => client.CreateBso(7).GetAwaiter().GetResult());
                Assert.Equal("Нет доступа к бланкам", error.InnerException?.Message);
            }
            finally
            {
                baseUrl.SetValue(null, serverUrl);
                listener.Close();
            }
        }

        [Fact]
        public void ShiftMode_BlankRefusedByTheServer_CancelsWithPrintError()
        {
            // An expired session makes the server refuse the blank. The agent then cancels with a
            // PrintError whose message prefixes the server's text, and nothing is printed.
            _agent.Send("/setToken", "{\"token\":\"session=expired\"}");
            _agent.Send("/useBookingShift", "{\"useBookingShift\":true}");
            try
            {
                Print(Numbers(1));

                var events = WaitFor(e => OfType(e, "PrintError").Any());
                Assert.Equal("Ошибка присвоения БСО: Авторизационные данные устарели, пожалуйста выполните вход снова.", (string)OfType(events, "PrintError").Single()["data"]["message"]);
                Assert.Empty(OfType(events, "PrintComplete"));
            }
            finally
            {
                _agent.Send("/useBookingShift", "{\"useBookingShift\":false}");
            }
        }

        [Fact]
        public void CancelPrinting_LeavesNothingUnprinted()
        {
            try
            {
                // A range already passed stops printing, so the batch waits.
                _agent.Send("/setConfig", "{\"currentBsoNumber\":5,\"finalBsoNumber\":4}");
                Print(Numbers(3));
                // Waits up to ten seconds for all three tickets to be queued.
                for (var watch = Stopwatch.StartNew(); Unprinted() < 3 && watch.Elapsed.TotalSeconds < 10;) Thread.Sleep(50);
                Assert.Equal(3, Unprinted());

                // Cancel answers 204 and empties the queue at once. The ReachedFinalBso event
                // shows the range stopped printing, and no PrintComplete arrived.
                Assert.Equal(HttpStatusCode.NoContent, _agent.Send("/cancelPrinting", "").StatusCode);

                Assert.Equal(0, Unprinted());
                Assert.Empty(OfType(WaitFor(e => OfType(e, "ReachedFinalBso").Any()), "PrintComplete"));
            }
            finally
            {
                // An empty config clears the range for later tests.
                _agent.Send("/setConfig", "{}");
            }
        }

        /// <summary>
        /// A fresh service with its own empty printer map and queue, sharing only the agent's
        /// logger and selected printer, so these checks leave the agent's own service alone.
        /// </summary>
        private static PrintingService NewPrintingService() => new PrintingService(Application.Instance.Logger, new ConcurrentDictionary<string, ITicketPrinter>(),
            new TicketRenderingConcurrentQueue(), PrintingController.GetSelectedPrinter(), new VeltelixBsoClient());

        /// <summary>
        /// Printing stops only when both numbers are given and the current one is past the final: 5
        /// after 4 stops, 4 equal to 4 does not, and a missing final does not. PrintImage makes
        /// that check and raises ReachedFinalBso once when it stops.
        /// </summary>
        [Theory]
        [InlineData(5, 4, true)]
        [InlineData(4, 4, false)]
        [InlineData(5, null, false)]
        public void SetBsoConfig_StopsOnlyOnAPassedRangeWithBothNumbers(int? current, int? final, bool stops)
        {
            var service = NewPrintingService();
            var reached = 0;
            service.ReachedFinalBso += (s, e) => reached++;

            service.SetBsoConfig(current, final);
            service.PrintImage();

            Assert.Equal(stops, service.PrintingWasStopped);
            Assert.Equal(stops ? 1 : 0, reached);
        }

        [Fact]
        public void SetBsoConfig_WhileStopped_TakesEvenAPassedRange()
        {
            var service = NewPrintingService();
            var reached = 0;
            service.ReachedFinalBso += (s, e) => reached++;
            service.SetBsoConfig(5, 4);

            // Set while stopped, even a passed range is accepted, and it clears the stopped flag
            // without raising a second event.
            service.SetBsoConfig(7, 6);

            Assert.False(service.PrintingWasStopped);
            Assert.Equal(1, reached);
            // The print loop's own check then stops on the range taken.
            service.PrintImage();
            Assert.True(service.PrintingWasStopped);
            Assert.Equal(2, reached);
        }
    }
}
