/*
 * Holds an event title and a prepayment sum, with no validation.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class ClosePrepaymentsModel
    {
        public string EventTitle { get; set; }

        public double PrepaymentSum { get; set; }
    }
}
