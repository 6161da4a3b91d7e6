/*
 * Input to a payment: an amount in major units and the card kind used for department selection.
 */
using Veltelix.Booking.PaymentTerminal.Enums;

namespace Veltelix.Booking.PaymentTerminal.Models
{
	public class PayRequest
	{
		public decimal Amount { get; set; }

		public PaymentType PaymentType { get; set; }
	}
}
