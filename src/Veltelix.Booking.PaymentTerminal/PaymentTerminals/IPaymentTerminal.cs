/*
 * Contract for a device wrapper: Initialize prepares the device, and each operation receives a
 * callback to call with receipt text.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Models;

namespace Veltelix.Booking.PaymentTerminal.PaymentTerminals
{
	public interface IPaymentTerminal : IDisposable
	{
		void Initialize();

		PayResponse Pay(PayRequest request, Action<string> printReceipt);

		RefundResponse Refund(RefundRequest request, Action<string> printReceipt);

		void CloseShift(Action<string> printReceipt);
	}
}
