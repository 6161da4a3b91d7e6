/*
 * Receipt kinds numbered zero to two in declaration order.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum ReceiptType
    {
        LibfptrRtSell = 0,

        LibfptrRtSellReturn = 1,

        LibfptrRtClosed = 2
    }
}
