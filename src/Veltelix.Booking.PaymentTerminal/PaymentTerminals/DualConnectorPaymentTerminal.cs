/*
 * Drives a DualConnector adapter. Amounts are sent as integer minor units, and every adapter
 * response passes through ThrowExceptionIfHasError. A non-empty receipt goes to the printing
 * callback before the result is built. The adapter is created only in Initialize, so Initialize
 * must precede Pay, Refund and CloseShift.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Models;
using Veltelix.DualConnectorDriverAdapter;
using Veltelix.DualConnectorDriverAdapter.Models;
using Veltelix.Logger;

namespace Veltelix.Booking.PaymentTerminal.PaymentTerminals
{
	public class DualConnectorPaymentTerminal : IPaymentTerminal
	{
		public  DualConnectorAdapter _dualConnectorAdapter;
        private readonly ILogger _logger;

		public DualConnectorPaymentTerminal(ILogger logger)
		{
			_logger = logger;
		}

		public void Initialize()
		{
			_dualConnectorAdapter = new DualConnectorAdapter();
			// A failed connection check throws here, and StartService logs and rethrows it.
			ThrowExceptionIfHasError(_dualConnectorAdapter.CheckConnection());
        }

		public PayResponse Pay(PayRequest request, Action<string> printReceipt)
		{
			int amount = ConvertToMinorUnits(request.Amount);
			var response = _dualConnectorAdapter.Pay(amount);
			ThrowExceptionIfHasError(response);

			if(!string.IsNullOrEmpty(response.Receipt))
			{
				printReceipt.Invoke(response.Receipt);
			}

			// The amount comes from the terminal response, converted with Convert.ToInt32 and then
			// from minor units, e.g. 15050 becomes 150.50.
			return new PayResponse()
			{
				Amount = ConvertToMajorUnits(Convert.ToInt32(response.Amount)),
				Rrn = response.Rrn
			};
		}

		public RefundResponse Refund(RefundRequest request, Action<string> printReceipt)
		{
			int amount = ConvertToMinorUnits(request.Amount);
			var response = _dualConnectorAdapter.Refund(amount, request.Rrn);
			ThrowExceptionIfHasError(response);

			if(!string.IsNullOrEmpty(response.Receipt))
			{
				printReceipt.Invoke(response.Receipt);
			}

			// Rrn is taken from the request, not from the adapter response.
			return new RefundResponse()
			{
				Amount = ConvertToMajorUnits(Convert.ToInt32(response.Amount)),
				Rrn = request.Rrn
			};
		}

		public void CloseShift(Action<string> printReceipt)
		{
			var response = _dualConnectorAdapter.CloseShift();
			ThrowExceptionIfHasError(response);

			if(!string.IsNullOrEmpty(response.Receipt))
			{
				printReceipt.Invoke(response.Receipt);
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Scales by 100 and truncates toward zero: 150.50 becomes 15050 and 12.345 becomes 1234.
		/// Results outside int range throw OverflowException.
		/// </summary>
		private int ConvertToMinorUnits(decimal amount)
		{
			return (int) (amount * 100);
		}

		private decimal ConvertToMajorUnits(int amount)
		{
			return (decimal) amount / 100;
		}

		/// <summary>
		/// Status 1 is the only success value. Any other status logs the text and throws it as the
		/// exception message; an empty text is first replaced on the response with a fixed message.
		/// </summary>
		private void ThrowExceptionIfHasError(Response response)
		{
			if(response.Status == 1)
			{
				return;
			}

			if(string.IsNullOrEmpty(response.TextResponse))
			{
				response.TextResponse = "При работе с банковским терминалом произошла ошибка";
			}

			_logger.Write(new { TextResponse = response.TextResponse, Message = "DualConnector operation failed" }, new[] { LogLevel.Error.ConvertToTag() });
			throw new Exception(response.TextResponse ?? "");
		}
	}
}
