using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Logger;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    /// <summary>
    /// Builds the printer for the configured vendor. Shtrih and Atol get the COM port; the DLL folder
    /// path is not used.
    /// </summary>
    public static class ReceiptPrinterFactory
    {
        public static IReceiptPrinter GetReceiptPrinter(string receiptPrintingServiceCom,
            string receiptPrintingServiceDllFolderPath, ReceiptPrintingServiceType receiptPrintingServiceType, ILogger logger)
        {
            switch (receiptPrintingServiceType)
            {
                case ReceiptPrintingServiceType.Mock:
                    return new MockReceiptPrinter();
                case ReceiptPrintingServiceType.Atol:
                    return new AtolReceiptPrinter(receiptPrintingServiceCom, logger);
                case ReceiptPrintingServiceType.Shtrih:
                    return new ShtrihReceiptPrinter(receiptPrintingServiceCom, logger);
                // An unrecognised type falls back to the mock printer, which prints nothing to a
                // fiscal device.
                default:
                    return new MockReceiptPrinter();
            }
        }
    }
}
