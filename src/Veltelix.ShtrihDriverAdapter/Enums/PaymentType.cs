/*
 * Payment kinds numbered one to four, starting from one, not zero.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum PaymentType
    {
        FullPrePaid =1,
        PartialPrePaid =2,
        PrePaidExpense =3,
        FullSettlement=4
    }
}
