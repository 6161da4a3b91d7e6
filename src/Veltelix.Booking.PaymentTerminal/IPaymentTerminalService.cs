/*
 * Public terminal facade: call StartService first, then Pay, Refund or CloseShift, and Dispose to
 * release the terminal.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Models;

namespace Veltelix.Booking.PaymentTerminal
{
	public interface IPaymentTerminalService : IDisposable
	{
		void StartService();

		PayResponse Pay(PayRequest request);

		RefundResponse Refund(RefundRequest request);

		void CloseShift();
	}
}
