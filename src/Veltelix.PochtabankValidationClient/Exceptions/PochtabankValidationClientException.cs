/*
 * Single error type ValidateAsync throws, carrying the original failure's message and inner
 * exception.
 */
using System;

namespace Veltelix.PochtabankValidationClient.Exceptions
{
    public class PochtabankValidationClientException : Exception
    {
        public PochtabankValidationClientException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
