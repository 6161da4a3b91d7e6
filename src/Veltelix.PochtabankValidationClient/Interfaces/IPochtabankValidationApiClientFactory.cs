/*
 * Hands out one cached client per base address and token pair; disposing it disposes them all.
 */
using System;

namespace Veltelix.PochtabankValidationClient.Interfaces
{
    public interface IPochtabankValidationApiClientFactory: IDisposable
    {
        IPochtabankValidationApiClient GetClient(string baseAddress, string authToken);
    }
}
