/*
 * Wraps a single cash amount as a request model.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class CashSumModel
    {
        public double Sum { get; set; }
    }
}
