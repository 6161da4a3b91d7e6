/*
 * Input to a refund: an amount in major units, the RRN passed to the terminal's refund call, and
 * the card kind for department selection.
 */
using Veltelix.Booking.PaymentTerminal.Enums;

namespace Veltelix.Booking.PaymentTerminal.Models
{
	public class RefundRequest
	{
		public decimal Amount { get; set; }

		public string Rrn { get; set; }

		public PaymentType PaymentType { get; set; }
	}
}
