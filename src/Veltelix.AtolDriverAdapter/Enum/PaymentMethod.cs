/*
 * Defines payment methods as integer codes 1 to 7; none uses zero, so an unset default value
 * matches no named member.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum PaymentMethod
    {
        FullPrepayment = 1,
        Prepayment = 2,
        Advance = 3,
        FullPayment = 4,
        PartialPayment = 5,
        Credit = 6,
        CreditPayment = 7
    }
}
