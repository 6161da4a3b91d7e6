/*
 * Runs a three-part self-check: it calls the server's health endpoint, then requests "/" on the
 * agent's own HTTP and HTTPS bindings, and reports each result as a flag in SelfCheckModel. The
 * three HttpClient instances are static, created once and shared across calls. Both agent clients
 * send a fixed Origin header, and each response is expected to echo it in
 * Access-Control-Allow-Origin. Each check catches and logs its own exceptions and yields false, so
 * one failing check does not stop the others. Every request blocks on the async HttpClient call
 * until it completes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Veltelix.Booking.AgentService.Models;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Helpers;

namespace Veltelix.Booking.AgentService.Controllers
{
    public static class SelfDiagnosisController
    {
        /// <summary>
        /// Sent as the Origin header by both agent clients, and compared with the CORS header in
        /// their responses.
        /// </summary>
        private const string Origin = "self-check.veltelix.local";

        /// <summary>
        /// The base address comes from UrlHelper.GetBaseUrl once, when the class initializes.
        /// </summary>
        private static readonly HttpClient ServerHealthHttpClient = new HttpClient
        {
            BaseAddress = new Uri(UrlHelper.GetBaseUrl())
        };

        private static readonly HttpClient SelfCheckHttpClient = new HttpClient
        {
            BaseAddress = new Uri(Constants.UnsecureHttpBindingAddress)
        };

        private static readonly HttpClient SelfCheckHttpsClient = new HttpClient(new WebRequestHandler()
        {
            UseDefaultCredentials = true,
            ClientCertificateOptions = ClientCertificateOption.Manual,
            ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
             {
                // With no policy errors the certificate is accepted. Otherwise the checks run in
                // this order: a missing certificate throws; then a name mismatch or a wrong
                // thumbprint throws; only then does a chain error throw. For example, a name
                // mismatch plus a chain error gives the thumbprint message. A thrown exception
                // fails the request, which CheckSecureAgentBindingIsAvailable logs as the HTTPS
                // interface being unavailable.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    bool certificateNotAvailable =
                        (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0;
                    bool wrongCertificateChain = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0;
                    bool wrongCertificateName = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0;
                    if (certificateNotAvailable)
                    {
                        throw new Exception("Remote certificate not available, check netsh sslcert");
                    }
                    else
                    {
                        // GetCertHashString returns the certificate hash as hex, and it is
                        // compared to the constant with exact, case-sensitive string equality.
                        bool thumbprintIsCorrect =
                            certificate.GetCertHashString() == Constants.BookingAgentCertificateThumbprint;
                        if (wrongCertificateName || !thumbprintIsCorrect)
                        {
                            throw new Exception("Server returned wrong certificate, check thumbprint and netsh urlacl");
                        }
                        if (wrongCertificateChain)
                        {
                            throw new Exception("Server is using correct certificate, but it have not been added to trusted store");
                        }
                    }
                }
                return true;
            }
        })
        {
            BaseAddress = new Uri(Constants.SecureHttpsBindingAddress)
        };

        /// <summary>
        /// The header is added once, before any request, so every request from the two agent
        /// clients carries it; the server health client does not send it.
        /// </summary>
        static SelfDiagnosisController()
        {
            SelfCheckHttpClient.DefaultRequestHeaders.Add("Origin", Origin);
            SelfCheckHttpsClient.DefaultRequestHeaders.Add("Origin", Origin);
        }

        public static SelfCheckModel InitSelfCheck()
        {
            // The checks run one after another in this order, each blocking until its request
            // finishes or fails.
            var healthy = CheckServerHealthy();
            var httpInterfaceAvailable = CheckUnsecureAgentBindingIsAvailable();
            var httpsInterfaceAvailable = CheckSecureAgentBindingIsAvailable();

            return new SelfCheckModel()
            {
                ServerHealthCheck = healthy,
                HttpInterface = httpInterfaceAvailable,
                HttpsInterface = httpsInterfaceAvailable
            };
        }

        private static bool CheckServerHealthy()
        {
            try
            {
                var checkResult = ServerHealthHttpClient.GetAsync("health-checking/check").ConfigureAwait(false).GetAwaiter().GetResult();
                var checkResultString = checkResult.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The server counts as healthy only when the status is 200 and the body matches
                // the literal exactly; a 200 with any other body gives false.
                return checkResult.StatusCode == HttpStatusCode.OK && checkResultString == "Healthy =)";
            }
            catch (Exception ex)
            {
                Application.Instance.Logger.WriteException("Unable to check server health.", ex);
            }

            return false;
        }

        private static bool CheckUnsecureAgentBindingIsAvailable()
        {
            try
            {
                var response = GetAgentStatusSync(SelfCheckHttpClient);
                // The CORS check only logs a message and never changes the result of the check.
                CheckCorsHeaders(response);

                return CheckAgentRunningStatus(response);
            }
            catch (Exception ex)
            {
                Application.Instance.Logger.WriteException("Agent's HTTP interface is not available", ex);
            }
            return false;
        }

        private static bool CheckSecureAgentBindingIsAvailable()
        {
            try
            {
                var response = GetAgentStatusSync(SelfCheckHttpsClient);

                CheckCorsHeaders(response);

                return CheckAgentRunningStatus(response);
            }
            catch (Exception ex)
            {
                Application.Instance.Logger.WriteException("Agent's HTTPS interface is not available", ex);
            }

            return false;
        }

        private static HttpResponseMessage GetAgentStatusSync(HttpClient client)
        {
            return client.GetAsync("/").ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private static void CheckCorsHeaders(HttpResponseMessage response)
        {
            System.Collections.Generic.IEnumerable<string> result;
            // A missing header, or a first value different from Origin, causes one log message.
            if (!response.Headers.TryGetValues("Access-Control-Allow-Origin", out result) ||
                result.FirstOrDefault() != Origin)
            {
                Application.Instance.Logger.WriteMessage("Problems with CORS pipeline");
            }
        }
        
        private static bool CheckAgentRunningStatus(HttpResponseMessage response)
        {
            var responseContent = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var runningVersion = string.Empty;
            try
            {
                // A body that is not JSON, or has no "running" key, leaves runningVersion empty or
                // null, and the check returns false.
                runningVersion = JsonConvert.DeserializeObject<JObject>(responseContent)["running"]?.Value<string>();
            }
            catch
            {
                // ignored
            }

            return !string.IsNullOrEmpty(runningVersion);
        }
    }
}
