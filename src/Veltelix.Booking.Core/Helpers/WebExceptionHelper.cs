/*
 * Turns a WebException into a plain Exception. Its message is the string "message" property of the
 * server's JSON error body when there is one, otherwise the given default. The original exception
 * is kept as the inner exception in both cases.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Veltelix.Booking.Core.Helpers
{
    public class WebExceptionHelper
    {
        public static Exception HandleWebException(WebException ex, string defaultErrorMessage)
        {
            string serverErrorMessage = null;

            // Any failure while reading the body is swallowed and leaves serverErrorMessage null.
            // This includes a null Response when no reply arrived.
            try
            {
                var response = ex.Response;
                var stream = response.GetResponseStream();
                var reader = new StreamReader(stream);
                serverErrorMessage = reader.ReadToEnd();
                reader.Dispose();
                response.Dispose();
            }
            catch
            {
            }

            if (serverErrorMessage != null)
            {
                JObject jObject = null;
                // A body that isn't a JSON object, such as an HTML error page, makes Parse throw.
                // That is ignored and the default message is used.
                try
                {
                    jObject = JObject.Parse(serverErrorMessage);
                }
                catch
                {
                }

                if (jObject != null)
                {
                    var messageToken = jObject.GetValue("message");
                    // Only a string-typed property counts. {"message":"Seat taken"} yields "Seat
                    // taken", while a numeric or null message falls back to defaultErrorMessage.
                    if (messageToken != null && messageToken.Type == JTokenType.String)
                    {
                        return new Exception(messageToken.Value<string>(), ex);
                    }
                }
            }
            return new Exception(defaultErrorMessage, ex);
        }
    }
}
