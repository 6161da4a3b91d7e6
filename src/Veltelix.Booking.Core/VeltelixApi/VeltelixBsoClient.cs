/*
 * Requests a blank for a ticket from the booking server by posting its id with the session cookies
 * set through SetToken, and maps the response to a result or an exception. Gateway, request and
 * client timeouts yield null, and a redirect to a login page raises BsoClientAuthException. Error
 * statuses become exceptions carrying the server's "message" field when present, and a success
 * body is deserialized into VeltelixBso. SetToken must be called before CreateBso, which reads the
 * token on every call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Veltelix.Booking.Core.Helpers;

namespace Veltelix.Booking.Core.VeltelixApi
{
    /// <summary>
    /// Carries a fixed user-facing message whatever the cause, which PrintingService shows through
    /// VeltelixException.
    /// </summary>
    public class BsoClientAuthException : Exception
    {
        public override string Message
        {
            get
            {
                return "Авторизационные данные устарели, пожалуйста выполните вход снова.";
            }
        }
    }


    public class VeltelixBso
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string Series { get; set; }
        public string CreationDate { get; set; }
    }

    public class VeltelixBsoClient
    {
        /// <summary>
        /// Cookie header text such as "a=1; b=2", reused by every CreateBso call.
        /// </summary>
        private string _token;

        public void SetToken(string token)
        {
            _token = token;
        }

        /// <summary>
        /// For a body like {"message":"No blanks left"}, returns "No blanks left". Returns null
        /// when the body lacks that property or is not a JSON object.
        /// </summary>
        public string TryGetExceptionPublicMessageFromResponseBody(string responseBody)
        {
            try
            {
                JObject bodyObj = JsonConvert.DeserializeObject<JObject>(responseBody);
                JToken messageProperty;

                if (bodyObj.TryGetValue("message", out messageProperty))
                {
                    return messageProperty.Value<string>();
                }
            }
            catch
            {
                // Just try-catch, unhanled excpetions, don't belong the system
            }

            return null;
        }

        public async System.Threading.Tasks.Task<VeltelixBso> CreateBso(int ticketId)
        {
            Uri baseUri = new Uri(UrlHelper.GetBaseUrl(), UriKind.Absolute);

            CookieContainer cookieContainer = new CookieContainer();
            // SetCookies expects comma-separated cookies, so "a=1; b=2" becomes "a=1,b=2", scoped
            // to the base URL.
            cookieContainer.SetCookies(baseUri, _token.Replace("; ", ","));

            // A new client for each call, disposed in finally. Redirects are followed, so the
            // final request URI shows whether the server sent the request to the login page.
            HttpClient httpClient = new HttpClient(new HttpClientHandler()
            {
                CookieContainer = cookieContainer,
                UseCookies = true,
                AllowAutoRedirect = true
            });

            httpClient.BaseAddress = baseUri;
            httpClient.DefaultRequestHeaders.Add(HttpRequestHeader.ContentType.ToString(), "application/json; charset=utf-8");

            // For ticket 42, the body is {id: 42}.
            string content = $"{{id: {ticketId}}}";
            StringContent stringContent = new StringContent(content, Encoding.UTF8, "application/json");

            try
            {
                const string url = "/web-api/booking/bso";

                var response = await httpClient.PostAsync(url, stringContent);

                // Did request fail due technical service issues? Just ignore.
                if (response.StatusCode == HttpStatusCode.BadGateway
                    || response.StatusCode == HttpStatusCode.GatewayTimeout
                    || response.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    // A null result makes PrintingService report an error for this ticket.
                    return null;
                }

                // Were are redirected to the login form? Authentication might be expires. Throw special exception.
                if (response.RequestMessage.RequestUri.AbsolutePath.ToLower().Contains("login"))
                {
                    throw new BsoClientAuthException();
                }

                // Read only after the login check, so a login page's HTML never reaches the
                // deserializer.
                var responseBody = await response.Content.ReadAsStringAsync();

                // Server throws unhandles exception
                if(response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    string publicMessage = TryGetExceptionPublicMessageFromResponseBody(responseBody);

                    if(string.IsNullOrEmpty(publicMessage))
                    {
                        // A 500 error without a public message becomes a generic exception.
                        throw new Exception("Необработанное исключение");
                    }
                    else
                    {
                        // Thrown inside the try, so the HttpRequestException catch below wraps it,
                        // and the server text ends up on the inner exception.
                        throw new HttpRequestException(publicMessage);
                    }
                }

                // Any other error status is not a blank either.
                if (!response.IsSuccessStatusCode)
                {
                    // Falls back to the status reason phrase, such as "Not Found", when the body
                    // has no message; this is also wrapped by the catch below.
                    throw new HttpRequestException(TryGetExceptionPublicMessageFromResponseBody(responseBody) ?? response.ReasonPhrase);
                }

                // Try to deserialize object from body
                var veltelixBso = JsonConvert.DeserializeObject<VeltelixBso>(responseBody);
                return veltelixBso;
            }
            catch (WebException e)
            {
                // Throws whatever HandleWebException returns.
                throw WebExceptionHelper.HandleWebException(e, "Ошибка уровня сети");
            }
            catch (JsonException ex)
            {
                throw new Exception("Ошибка десериализации ответа сервера", ex);
            }
            catch (HttpRequestException hre)
            {
                throw new Exception("Получено исключение от сервера", hre);
            }
            catch (OperationCanceledException)
            {
                // HttpClient reports its own timeout as a cancellation, so a client-side timeout
                // returns null like the gateway timeouts above.
                return null;
            }
            finally
            {
                httpClient.Dispose();
            }
        }
    }
}
