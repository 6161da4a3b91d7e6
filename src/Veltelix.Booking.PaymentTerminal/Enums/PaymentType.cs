/*
 * These are card kinds; in bound department mode each kind maps to its own configured Sberbank
 * department.
 */
namespace Veltelix.Booking.PaymentTerminal.Enums
{
	public enum PaymentType
	{
		BookingCard,
		BookingPushkinCard
	}
}
