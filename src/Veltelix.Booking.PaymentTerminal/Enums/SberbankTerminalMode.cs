/*
 * Selects how the Sberbank terminal picks the department number sent with each purchase or refund.
 */
namespace Veltelix.Booking.PaymentTerminal.Enums
{
	public enum SberbankTerminalMode
	{
		Single,
		ManualDepartmentSelection,
		BindDepartmentSelection
	}
}
