/*
 * Holds configuration for the service and the Sberbank terminal; only PaymentTerminalSlipCount is
 * read for every terminal type, and the other members are read only by the Sberbank terminal.
 */
using Veltelix.Booking.PaymentTerminal.Enums;

namespace Veltelix.Booking.PaymentTerminal
{
	public class PaymentTerminalParameters
	{
		public string DriverFolderPath { get; set; }

		public SberbankTerminalMode? SberbankTerminalMode { get; set; }

		public int? SberbankBookingPushkinCardDepartment { get; set; }

		public int? SberbankBookingCardDepartment { get; set; }

		public int PaymentTerminalSlipCount { get; set; }
	}
}
