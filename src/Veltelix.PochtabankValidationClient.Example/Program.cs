/*
 * Builds a ValidationRequest from command-line arguments, sends it through a client from
 * PochtabankValidationApiClientFactory, and prints the result, reason and creation time. The exit
 * code is 2 for too few arguments, 1 when the client throws PochtabankValidationClientException,
 * and 0 on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Veltelix.PochtabankValidationClient.Dto;
using Veltelix.PochtabankValidationClient.Exceptions;

namespace Veltelix.PochtabankValidationClient.Example
{
    /// <summary>
    /// Validates one purchase: BASE_ADDRESS TOKEN BUYER RRN EVENT_ID [PLACE_ID ORGANIZATION_ID SESSION_TIMESTAMP CLIENT_IP ONLINE].
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: Veltelix.PochtabankValidationClient.Example.exe BASE_ADDRESS TOKEN BUYER RRN EVENT_ID [PLACE_ID ORGANIZATION_ID SESSION_TIMESTAMP CLIENT_IP ONLINE]");
                return 2;
            }
            // Optional arguments that are missing become empty strings, so a run with only five
            // arguments sends empty place, organization, timestamp and IP values.
            string Arg(int i) => args.ElementAtOrDefault(i) ?? "";
            using (var factory = new PochtabankValidationApiClientFactory())
            {
                // ONLINE is true only for the exact lowercase string "true"; "True" or a missing
                // value gives false.
                var request = new ValidationRequest(Arg(2), Arg(3), Arg(4), Arg(5), Arg(6), Arg(7), Arg(8), Arg(9) == "true");
                try
                {
                    var response = await factory.GetClient(args[0], args[1]).ValidateAsync(request);
                    Console.WriteLine($"result: {response.Result}, reason: {response.Reason}, createDt: {response.CreateDt}");
                    return 0;
                }
                catch (PochtabankValidationClientException ex)
                {
                    Console.WriteLine($"PochtabankValidationClientException: {ex.Message}");
                    return 1;
                }
            }
        }
    }
}
