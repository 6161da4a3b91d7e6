using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Logger;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    /// <summary>
    /// Builds the printer for the configured vendor. Shtrih gets only the COM port, while Atol and
    /// Mock also get the DLL folder path.
    /// </summary>
    public static class ReceiptPrintingServiceFactory
    {
        public static IReceiptPrinter GetReceiptPrintingService(string receiptPrintingServiceCom,
            string receiptPrintingServiceDllFolderPath, ReceiptPrintingServiceType receiptPrintingServiceType, ILogger logger)
        {
            switch (receiptPrintingServiceType)
            {
                case ReceiptPrintingServiceType.Mock:
                    return new MockReceiptPrinter(receiptPrintingServiceDllFolderPath, logger);
                case ReceiptPrintingServiceType.Atol:
                    return new AtolReceiptPrinter(receiptPrintingServiceCom, receiptPrintingServiceDllFolderPath, logger);
                case ReceiptPrintingServiceType.Shtrih:
                    return new ShtrihReceiptPrinter(receiptPrintingServiceCom, logger);
                // An unrecognised type falls back to the mock printer, which prints nothing to a
                // fiscal device.
                default:
                    return new MockReceiptPrinter(receiptPrintingServiceDllFolderPath, logger);
            }
        }
    }
}
