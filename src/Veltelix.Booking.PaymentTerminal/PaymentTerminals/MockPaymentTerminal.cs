/*
 * Simulates a terminal that blocks the calling thread five seconds per operation and echoes the
 * requested amount with a fixed RRN. It never calls the printing callback, so this type prints no
 * receipts.
 */
using System;
using System.Threading;

using Veltelix.Booking.PaymentTerminal.Models;

namespace Veltelix.Booking.PaymentTerminal.PaymentTerminals
{
	public class MockPaymentTerminal : IPaymentTerminal
	{
		private static readonly TimeSpan MethodExecutionTime = TimeSpan.FromSeconds(5);
		private const string FakeRrn = "000000000000";

		/// <summary>
		/// Nothing to prepare, so StartService always succeeds with this terminal.
		/// </summary>
		public void Initialize()
		{
		}

		public PayResponse Pay(PayRequest request, Action<string> printReceipt)
		{
			Thread.Sleep(MethodExecutionTime);
			return new PayResponse()
			{
				Amount = request.Amount,
				Rrn = FakeRrn
			};
		}

		public RefundResponse Refund(RefundRequest request, Action<string> printReceipt)
		{
			Thread.Sleep(MethodExecutionTime);
			return new RefundResponse()
			{
				Amount = request.Amount,
				Rrn = FakeRrn
			};
		}

		public void CloseShift(Action<string> printReceipt)
		{
			Thread.Sleep(MethodExecutionTime);
		}

		public void Dispose()
		{
		}
	}
}
