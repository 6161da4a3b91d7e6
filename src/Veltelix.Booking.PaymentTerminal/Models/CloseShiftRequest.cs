/*
 * Empty model with no members; CloseShift on both interfaces takes no request.
 */
namespace Veltelix.Booking.PaymentTerminal.Models
{
	public class CloseShiftRequest
	{
	}
}
