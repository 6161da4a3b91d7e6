namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Receipt kinds used to open a receipt. The values are not sequential: 3, 6, 8 and 9 are
    /// unused and the corrections sit at 7 and 10, so members must keep explicit numbers.
    /// </summary>
    public enum ReceiptType
    {
        /// <summary>
        /// 0 doubles as the default for an uninitialised field and marks that no receipt is open.
        /// </summary>
        LibfptrRtClosed = 0,

        /// <summary>
        /// =1 - открыть чек продажи
        /// </summary>
        LibfptrRtSell = 1,

        /// <summary>
        /// =2 - открыть чек возврата продажи
        /// </summary>
        LibfptrRtSellReturn = 2,

        /// <summary>
        /// =7 - открыть чек коррекции прихода
        /// </summary>
        LibfptrRtSellCorrection = 7,

        /// <summary>
        /// =4 - открыть чек закупки
        /// </summary>
        LibfptrRtBuy = 4,

        /// <summary>
        /// =5 - открыть чек возврата закупки
        /// </summary>
        LibfptrRtBuyReturn = 5,

        /// <summary>
        /// =10 - открыть чек коррекции расхода
        /// </summary>
        LibfptrRtBuyCorrection = 10,
    }
}
