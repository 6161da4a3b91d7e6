/*
 * Payment method for closing: Cash puts the total in Summ1, Card in Summ2.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum TypeClose
    {
        Cash,
        Card
    }
}
