/*
 * Result of a refund; the Sberbank and DualConnector terminals copy Rrn from the request.
 */
namespace Veltelix.Booking.PaymentTerminal.Models
{
	public class RefundResponse
	{
		public string Rrn { get; set; }

		public decimal Amount { get; set; }
	}
}
