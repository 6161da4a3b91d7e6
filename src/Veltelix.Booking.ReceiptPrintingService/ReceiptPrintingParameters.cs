/*
 * Holds the printer COM port and an optional picture number that the factory passes to the printer
 * it builds.
 */
namespace Veltelix.Booking.ReceiptPrintingService
{
    #pragma warning disable 1591

    public class ReceiptPrintingParameters
    {
        public int? AtolPictureNumber { get; set; }
        public string ReceiptPrinterComPort { get; set; }
    }

    #pragma warning restore 1591
}
