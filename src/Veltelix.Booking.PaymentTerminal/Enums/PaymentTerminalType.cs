/*
 * Lists the terminal kinds the factory can build, one implementation per value.
 */
namespace Veltelix.Booking.PaymentTerminal.Enums
{
	public enum PaymentTerminalType
	{
		Mock,
		Sberbank,
		DualConnector
	}
}
