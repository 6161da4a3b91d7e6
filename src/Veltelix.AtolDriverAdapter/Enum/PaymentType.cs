namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Payment kinds sent with a payment sum. Numbering starts at 0, so LibfptrPt6 through
    /// LibfptrPt10 are 5 through 9, one less than the name suggests.
    /// </summary>
    public enum PaymentType
    {
        /// <summary>
        /// Наличными
        /// </summary>
        LibfptrPtCash = 0,

        /// <summary>
        /// Электронными
        /// </summary>
        LibfptrPtElectronically = 1,

        /// <summary>
        /// Предоплата
        /// </summary>
        LibfptrPtPrepaid = 2,

        /// <summary>
        /// Постоплата
        /// </summary>
        LibfptrPtCredit = 3,

        /// <summary>
        /// Встречное предоставление
        /// </summary>
        LibfptrPtOther = 4,

        /// <summary>
        /// РасширениеТипаОплаты6
        /// </summary>
        LibfptrPt6 = 5,

        /// <summary>
        /// РасширениеТипаОплаты7
        /// </summary>
        LibfptrPt7 = 6,

        /// <summary>
        /// РасширениеТипаОплаты8
        /// </summary>
        LibfptrPt8 = 7,

        /// <summary>
        /// РасширениеТипаОплаты9
        /// </summary>
        LibfptrPt9 = 8,

        /// <summary>
        /// РасширениеТипаОплаты10
        /// </summary>
        LibfptrPt10 = 9,
    }
}
