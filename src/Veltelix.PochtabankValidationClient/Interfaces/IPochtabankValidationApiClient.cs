/*
 * Sends one ValidationRequest and returns the parsed reply; the shown implementation wraps any
 * failure in PochtabankValidationClientException.
 */
using System.Threading.Tasks;
using Veltelix.PochtabankValidationClient.Dto;

namespace Veltelix.PochtabankValidationClient.Interfaces
{
    public interface IPochtabankValidationApiClient
    {
        Task<ValidationResponse> ValidateAsync(ValidationRequest request);
    }
}
