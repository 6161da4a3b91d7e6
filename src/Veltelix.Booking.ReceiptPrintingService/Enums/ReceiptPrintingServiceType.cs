/*
 * Picks which printer ReceiptPrinterFactory builds; any unlisted value gets the mock printer.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Enums
{
    public enum ReceiptPrintingServiceType
    {
        Mock,
        Atol,
        Shtrih
    }
}
