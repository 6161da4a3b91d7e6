/*
 * Payment kinds that an order can use.
 */
namespace Veltelix.Booking.AtolPrintingService.Enums
{
    public enum PaymentType
    {
        Cash = 0,
        Electronically = 1
    }
}
