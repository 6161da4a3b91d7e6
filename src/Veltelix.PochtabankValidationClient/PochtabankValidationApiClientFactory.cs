using System.Collections.Concurrent;
using Veltelix.PochtabankValidationClient.Interfaces;

namespace Veltelix.PochtabankValidationClient
{
    public class PochtabankValidationApiClientFactory: IPochtabankValidationApiClientFactory
    {
        /// <summary>
        /// One client per address and token pair, shared by all callers and kept until the factory
        /// is disposed.
        /// </summary>
        private readonly ConcurrentDictionary<string, PochtabankValidationApiClient> _clients =
            new ConcurrentDictionary<string, PochtabankValidationApiClient>();
        public IPochtabankValidationApiClient GetClient(string baseAddress, string authToken)
        {
            var key = $"{baseAddress}:{authToken}";
            // Under a race GetOrAdd may run the factory twice; only the stored client is returned,
            // and a client this call created but did not store is disposed.
            PochtabankValidationApiClient created = null;
            var client = _clients.GetOrAdd(key, _ => created = new PochtabankValidationApiClient(baseAddress, authToken));
            if (created != null && created != client) created.Dispose();
            return client;
        }

        public void Dispose()
        {
            // Disposes every cached client, so clients handed out earlier must not be used
            // afterwards.
            foreach (var client in _clients.Values) client.Dispose();
            _clients.Clear();
        }
    }
}
