/*
 * Names the logging-in operator and sets the operator's cash limit.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class OperatorLoginModel
    {
        public string OperatorName { get; set; }
        public string OperatorInn { get; set; }
        public double CashLimit { get; set; }
    }
}
