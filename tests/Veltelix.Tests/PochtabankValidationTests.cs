/*
 * Runs the validation API client against a listener on a free loopback port that answers exactly
 * one request with a given status and JSON body. The listener records the request line,
 * Authorization header and body. The tests therefore check what the client sends, how it parses an
 * answer and how it reports a failure status. They also check that the factory reuses one client
 * per address and token pair.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Veltelix.PochtabankValidationClient;
using Veltelix.PochtabankValidationClient.Dto;
using Veltelix.PochtabankValidationClient.Exceptions;
using Xunit;

namespace Veltelix.Tests
{
    public class PochtabankValidationTests
    {
        /// <summary>Answers one request on a free 127.0.0.1 port and keeps what the client sent.</summary>
        private sealed class OneRequestListener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string BaseAddress;
            public string Request, Authorization, Body;

            public OneRequestListener(int status, string answer)
            {
                BaseAddress = $"http://127.0.0.1:{AgentFixture.FreePort()}/";
                _listener.Prefixes.Add(BaseAddress);
                _listener.Start();
                // The task waits for one context, records it and only then closes the response, so
                // once the client's await completes the recorded fields are already set.
                Task.Run(async () =>
                {
                    var ctx = await _listener.GetContextAsync();
                    Request = ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery;
                    Authorization = ctx.Request.Headers["Authorization"];
                    using (var reader = new StreamReader(ctx.Request.InputStream)) Body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                });
            }

            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// The online flag travels in the query string, not in the body, as the first test's
        /// assertions show.
        /// </summary>
        private static ValidationRequest NewRequest() =>
            new ValidationRequest("Ivanov", "rrn-1", "ev-1", "pl-1", "org-1", "2026-01-01T19:00", "10.0.0.1", online: true);

        [Fact]
        public async Task ValidateAsync_PostsRequestThroughFactoryAndParsesAnswer()
        {
            using (var server = new OneRequestListener(200, "{\"result\":\"ACCEPTED\",\"reason\":\"ok\",\"createDt\":1767290400}"))
            using (var factory = new PochtabankValidationApiClientFactory())
            {
                var response = await factory.GetClient(server.BaseAddress, "token-1").ValidateAsync(NewRequest());

                // Result, reason and the createDt number are all passed through as the server gave
                // them.
                Assert.Equal(("ACCEPTED", "ok", 1767290400), (response.Result, response.Reason, response.CreateDt));
                Assert.Equal("POST /dbo/cultureantifraudservice/api/v1/validation?online=true", server.Request);
                // The token is sent as the whole Authorization value, with no scheme in front.
                Assert.Equal("token-1", server.Authorization);
                // The body uses camelCase names in this order and leaves out the online flag.
                Assert.Equal("{\"buyer\":\"Ivanov\",\"rrn\":\"rrn-1\",\"eventId\":\"ev-1\",\"placeId\":\"pl-1\",\"organizationId\":\"org-1\"," +
                             "\"eventSessionTimestamp\":\"2026-01-01T19:00\",\"clientBuyIpAddress\":\"10.0.0.1\"}", server.Body);
            }
        }

        [Fact]
        public async Task ValidateAsync_NonSuccessStatus_ThrowsClientExceptionWithCause()
        {
            using (var server = new OneRequestListener(401, "{\"result\":\"REJECTED\",\"reason\":\"no token\",\"createDt\":1}"))
            using (var factory = new PochtabankValidationApiClientFactory())
            {
                var ex = await Assert.ThrowsAsync<PochtabankValidationClientException>(
                    () => factory.GetClient(server.BaseAddress, "token-1").ValidateAsync(NewRequest()));

                // A 401 becomes the client's own exception wrapping the HttpRequestException with
                // the same message; the answer body is not used.
                Assert.IsType<HttpRequestException>(ex.InnerException);
                Assert.Equal(ex.InnerException.Message, ex.Message);
            }
        }

        [Fact]
        public void GetClient_SameAddressAndToken_GivesSameClient()
        {
            using (var factory = new PochtabankValidationApiClientFactory())
            {
                // Port 1 is never contacted because GetClient only builds or looks up a client.
                // The cache key is the address and token together.
                var client = factory.GetClient("http://127.0.0.1:1/", "token-1");

                Assert.Same(client, factory.GetClient("http://127.0.0.1:1/", "token-1"));
                Assert.NotSame(client, factory.GetClient("http://127.0.0.1:1/", "token-2"));
            }
        }
    }
}
