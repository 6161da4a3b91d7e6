/*
 * Holds a document number and an FnSerialNumber string, both settable without checks.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class LastReceiptInfo
    {
        public int DocumentNumber { get; set; }
        public string FnSerialNumber { get; set; }
    }
}
