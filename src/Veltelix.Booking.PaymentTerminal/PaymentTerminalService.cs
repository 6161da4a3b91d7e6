/*
 * Wraps one IPaymentTerminal and passes it a receipt-printing callback with every operation. Pay
 * and Refund print each receipt PaymentTerminalSlipCount times, while CloseShift prints once. The
 * terminal decides whether to call the callback. StartService must run first, because the
 * DualConnector terminal creates its adapter only there.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Models;
using Veltelix.Booking.PaymentTerminal.PaymentTerminals;
using Veltelix.Booking.ReceiptPrintingService;
using Veltelix.Logger;

namespace Veltelix.Booking.PaymentTerminal
{
	public class PaymentTerminalService : IPaymentTerminalService
	{
		private readonly IPaymentTerminal _paymentTerminal;
		private readonly IReceiptPrintingService _receiptPrintingService;
		private readonly ILogger _logger;
		private readonly int _paymentTerminalSlipCount;

		public PaymentTerminalService(IPaymentTerminal paymentTerminal, PaymentTerminalParameters parameters, IReceiptPrintingService receiptPrintingService, ILogger logger)
		{
			_paymentTerminal = paymentTerminal ?? throw new ArgumentNullException(nameof(paymentTerminal));
			// parameters must be non-null; the slip count is copied once, so later edits to
			// parameters have no effect.
			_paymentTerminalSlipCount = parameters.PaymentTerminalSlipCount;
			_receiptPrintingService = receiptPrintingService;
			_logger = logger;
		}

		public void StartService()
		{
			try
			{
				_paymentTerminal.Initialize();
			}
			catch(Exception ex)
			{
				_logger.Write(new { Exception = ex.UnwindEx(), Message = "Can't start PaymentTerminalService" }, new[] { LogLevel.Error.ConvertToTag() });
				// Rethrown after logging so the caller still sees the startup failure.
				throw;
			}
		}

		public PayResponse Pay(PayRequest request)
		{
			return _paymentTerminal.Pay(request, PrintReceipt(_paymentTerminalSlipCount));
		}

		public RefundResponse Refund(RefundRequest request)
		{
			return _paymentTerminal.Refund(request, PrintReceipt(_paymentTerminalSlipCount));
		}

		public void CloseShift()
		{
			_paymentTerminal.CloseShift(PrintReceipt());
		}

		/// <summary>
		/// Returns a closure that prints the same receipt count times; with count 0 or below
		/// nothing prints. Any printer exception is replaced by a new Exception with a fixed
		/// message, which surfaces from inside the terminal's operation.
		/// </summary>
		private Action<string> PrintReceipt(int count = 1)
		{
			return receipt =>
			{
				for(int i = 0; i < count; i++)
				{
					try
					{
						_receiptPrintingService.PrintPaymentTerminalReceipt(receipt);
					}
					catch
					{
						throw new Exception("При печати банковского чека возникла ошибка");
					}
				}
			};
         }

		public void Dispose()
		{
			_paymentTerminal.Dispose();
		}
	}
}
