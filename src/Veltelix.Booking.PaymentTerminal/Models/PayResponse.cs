/*
 * Result of a payment: the amount reported back, in major units, and an RRN.
 */
namespace Veltelix.Booking.PaymentTerminal.Models
{
	public class PayResponse
	{
		public string Rrn { get; set; }

		public decimal Amount { get; set; }
	}
}
