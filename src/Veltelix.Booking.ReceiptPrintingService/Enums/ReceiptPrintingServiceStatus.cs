/*
 * Lists the states that IReceiptPrintingService reports through ServiceStatus.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Enums
{
    public enum ReceiptPrintingServiceStatus
    {
        Enabled, Disabled, Corrupted, Running, NotInitialized
    }
}
