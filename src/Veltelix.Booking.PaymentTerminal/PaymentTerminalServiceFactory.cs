/*
 * Maps a PaymentTerminalType to its IPaymentTerminal implementation and wraps it in a
 * PaymentTerminalService that shares the same parameters and logger.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Enums;
using Veltelix.Booking.PaymentTerminal.PaymentTerminals;
using Veltelix.Booking.ReceiptPrintingService;
using Veltelix.Logger;

namespace Veltelix.Booking.PaymentTerminal
{
	public static class PaymentTerminalServiceFactory
	{
		public static IPaymentTerminalService CreatePaymentTerminalService(PaymentTerminalType type, PaymentTerminalParameters parameters, IReceiptPrintingService receiptPrintingService, ILogger logger)
		{
			IPaymentTerminal paymentTerminal;
			switch(type)
			{
				case PaymentTerminalType.Mock:
					paymentTerminal = new MockPaymentTerminal();
					break;
				// The Sberbank terminal loads its driver in its constructor, so driver failures
				// throw here. It also needs parameters.SberbankTerminalMode to be set.
				case PaymentTerminalType.Sberbank:
					paymentTerminal = new SberbankPaymentTerminal(parameters, logger);
					break;
				case PaymentTerminalType.DualConnector:
					paymentTerminal = new DualConnectorPaymentTerminal(logger);
					break;
				default:
					// Reached for values outside the enum, such as an integer cast to
					// PaymentTerminalType.
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}

			return new PaymentTerminalService(paymentTerminal, parameters, receiptPrintingService, logger);
		}
	}
}
