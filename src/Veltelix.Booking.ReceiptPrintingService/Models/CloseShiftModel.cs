/*
 * Says whether closing a shift should also perform encashment.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class CloseShiftModel
    {
        public bool PerformEncashment { get; set; }
    }
}
