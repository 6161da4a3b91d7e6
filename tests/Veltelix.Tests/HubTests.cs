/*
 * Calls the agent's SignalR hubs on the shared AgentFixture. The payment hub is driven with the
 * raw protocol: negotiate yields a token, and send posts an invocation naming hub H, method M,
 * arguments A and id I. The answer holds the result in R or the error text in E. Slips are
 * captured with PaymentTerminalTests.Printed, which returns what the Mock printer appended during
 * the calls. The message hub is reached through the SignalR client library instead.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Veltelix.Booking.PaymentTerminal.Enums;
using Veltelix.Booking.PaymentTerminal.Models;
using Xunit;

namespace Veltelix.Tests
{
    /// <summary>
    /// The agent's hubs over the /signalr path that Startup maps. The tests' config sets PaymentTerminalType to
    /// DualConnector (the tests csproj pokes it into 002's App.config copy), so Application builds that terminal.
    /// </summary>
    [Collection("Agent")]
    public class HubTests
    {
        private readonly AgentFixture _agent;

        public HubTests(AgentFixture agent) { _agent = agent; }

        private string Connect() => (string)_agent.Json("/signalr/negotiate")["ConnectionToken"];

        /// <summary>
        /// Every call sends a single argument and the invocation id "5", which the answer echoes.
        /// </summary>
        private JToken Call(string token, string hub, string method, object argument) =>
            _agent.Json("/signalr/send?connectionToken=" + token, JsonConvert.SerializeObject(new { H = hub, M = method, A = new[] { argument }, I = "5" }));

        [Fact]
        public void PaymentHub_PayRefundCloseShift_PrintSlipsOnTheMockPrinter()
        {
            var token = Connect();
            JToken pay = null, refund = null, close = null;
            string slips = PaymentTerminalTests.Printed(() =>
            {
                pay = Call(token, "PaymentTerminalHub", "Pay", new PayRequest { Amount = 150.50m, PaymentType = PaymentType.BookingCard });
                // The refund names the RRN the pay answer returned, so it reverses that purchase.
                refund = Call(token, "PaymentTerminalHub", "Refund", new RefundRequest { Amount = 150.50m, Rrn = (string)pay["R"]["Rrn"] });
            });

            Assert.Equal("5", (string)pay["I"]);
            Assert.Equal(150.5m, (decimal)pay["R"]["Amount"]);
            Assert.Equal((string)pay["R"]["Rrn"], (string)refund["R"]["Rrn"]);
            // The pay and refund slips together carry that RRN four times.
            Assert.Equal(4, Regex.Matches(slips, "RRN: " + pay["R"]["Rrn"]).Count);
            // Closing the shift prints a day-totals report, and the call completes with no hub
            // error.
            Assert.Contains("ИТОГИ ДНЯ", PaymentTerminalTests.Printed(() => close = Call(token, "PaymentTerminalHub", "CloseShift", new CloseShiftRequest())));
            Assert.Null(close["E"]);
        }

        [Fact]
        public void PaymentHub_TerminalRefusal_IsTheHubErrorWithTheTerminalText()
        {
            // The terminal does not know RRN 404, so its refusal text comes back as the hub error
            // with no result.
            var answer = Call(Connect(), "PaymentTerminalHub", "Refund", new RefundRequest { Amount = 1m, Rrn = "404" });

            Assert.Equal("Операция с RRN 404 на сумму 1.00 не найдена", (string)answer["E"]);
            Assert.Null(answer["R"]);
        }

        // Through a SignalR 2 client, as a page connects: negotiate, connect and start over long polling, then the hub call.
        [Fact]
        public void MessageHub_SendMessage_ReachesEveryPollingClient()
        {
            var received = new BlockingCollection<string>();
            var connections = new[] { new HubConnection($"http://127.0.0.1:{_agent.HttpPort}/"), new HubConnection($"http://127.0.0.1:{_agent.HttpPort}/") };
            var proxies = connections.Select(connection => connection.CreateHubProxy("MessageRecievingHub")).ToArray();
            // Handlers are attached before Start so both connections subscribe to the hub's
            // broadcasts; each handler appends label and message to the shared collection.
            foreach (var proxy in proxies) proxy.On<string, string>("broadCastToClients", (label, message) => received.Add(label + ": " + message));
            foreach (var connection in connections) connection.Start(new LongPollingTransport()).Wait();

            // Only the first connection sends, yet both must receive.
            proxies[0].Invoke("SendMessage", "Касса 2: смена открыта").Wait();

            foreach (var connection in connections)
            {
                // One message is taken per connection, so two broadcasts must arrive, each within
                // ten seconds; which connection delivered a given one is not checked.
                Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(10)));
                Assert.Equal("broadcast: Касса 2: смена открыта", message);
                connection.Dispose();
            }
        }
    }
}
