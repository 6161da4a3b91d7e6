/*
 * Builds a receipt printing service around a printer chosen by service type; the COM port and
 * picture number come from the parameters.
 */
using System;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters;
using Veltelix.Logger;

namespace Veltelix.Booking.ReceiptPrintingService
{
    #pragma warning disable 1591

    public static class ReceiptPrintingServiceFactory
    {
        public static IReceiptPrintingService CreateReceiptPrintingService(ReceiptPrintingServiceType serviceType,
            ReceiptPrintingParameters parameters, ILogger logger)
        {
            IReceiptPrinter receiptPrinter;

            switch (serviceType)
            {
                case ReceiptPrintingServiceType.Mock:
                    // The mock never reads the parameters, so only this branch tolerates null
                    // parameters.
                    receiptPrinter = new MockReceiptPrinter();
                    break;
                case ReceiptPrintingServiceType.Atol:
                    receiptPrinter = new AtolReceiptPrinter(parameters.ReceiptPrinterComPort, logger,
                        parameters.AtolPictureNumber ?? 0);
                    break;
                case ReceiptPrintingServiceType.Shtrih:
                    receiptPrinter = new ShtrihReceiptPrinter(parameters.ReceiptPrinterComPort, logger);
                    break;
                default:
                    // Unknown enum values throw instead of returning null.
                    throw new ArgumentOutOfRangeException("serviceType", serviceType, null);
            }

            return new ReceiptPrintingService(receiptPrinter, logger);
        }
    }

    #pragma warning restore 1591
}
