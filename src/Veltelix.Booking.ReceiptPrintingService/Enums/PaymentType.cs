/*
 * Marks an order as paid in cash or electronically.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Enums
{
    public enum PaymentType
    {
        Cash,
        Electronically
    }
}
