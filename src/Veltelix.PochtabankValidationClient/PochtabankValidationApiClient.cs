/*
 * Sends a validation request as a JSON POST to a fixed path under the base address, with the
 * Online flag in the query string, and returns the parsed reply. Each instance owns one
 * HttpClient, set up once in the constructor and released by Dispose.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Veltelix.PochtabankValidationClient.Dto;
using Veltelix.PochtabankValidationClient.Exceptions;
using Veltelix.PochtabankValidationClient.Interfaces;

namespace Veltelix.PochtabankValidationClient
{
    public class PochtabankValidationApiClient : IPochtabankValidationApiClient, IDisposable
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// baseAddress must be an absolute URI, or new Uri throws. authToken becomes the entire
        /// Authorization header value.
        /// </summary>
        public PochtabankValidationApiClient(string baseAddress, string authToken)
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseAddress),
                DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue(authToken)
                }
            };
        }

        public async Task<ValidationResponse> ValidateAsync(ValidationRequest request)
        {
            try
            {
                // bool.ToString gives "True" or "False", so lowercasing yields online=true or
                // online=false. The leading slash resolves the path from the host root, dropping
                // any path in BaseAddress.
                var url = $"/dbo/cultureantifraudservice/api/v1/validation?online={request.Online.ToString().ToLowerInvariant()}";
                var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                using (var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    // A non-2xx status throws here and ends up wrapped by the catch below.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadFromJsonAsync<ValidationResponse>().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Every failure becomes this one type with the original as inner exception. That
                // includes network errors, bad status, JSON errors and a null request.
                throw new PochtabankValidationClientException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
