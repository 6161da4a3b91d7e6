/*
 * Gives get-only static properties for the service display name, the local HTTP and HTTPS binding
 * addresses and a certificate thumbprint.
 */
namespace Veltelix.Booking.AgentService
{
    public static class Constants
    {
        public static string ServiceDisplayName
        {
            get { return "Veltelix Booking Agent"; }
        }

        /// <summary>
        /// The HTTP and HTTPS endpoints share a host but use different ports.
        /// </summary>
        public static string UnsecureHttpBindingAddress
        {
            get { return "http://localhost.booking-agent.example:14972/"; }
        }

        public static string SecureHttpsBindingAddress
        {
            get { return "https://localhost.booking-agent.example:14973/"; }
        }

        public static string BookingAgentCertificateThumbprint
        {
            get { return "7f8073d6fabf95a2b686ac3e62484b10c1023e32"; }
        }
    }
}
