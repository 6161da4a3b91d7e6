/*
 * Check kinds whose integer values the receipt methods assign to Driver.CheckType.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    internal enum CheckType
    {
        Sell = 0,
        Buy = 1,
        ReturnSell = 2,
        ReturnBuy = 3
    }
}
