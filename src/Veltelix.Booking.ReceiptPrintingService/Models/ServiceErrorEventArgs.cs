/*
 * Error event payload; constructing it without arguments leaves Message null.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class ServiceErrorEventArgs
    {
        public string Message { get; set; }

        public ServiceErrorEventArgs(string message = null)
        {
            Message = message;
        }
    }
}
