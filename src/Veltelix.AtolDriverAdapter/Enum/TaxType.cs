namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Tax types per position; 0 takes the tax from the section setting rather than a fixed rate.
    /// </summary>
    public enum TaxType
    {
        /// <summary>
        /// По секции
        /// </summary>
        LibfptrTaxDepartment = 0,

        /// <summary>
        /// НДС 18%
        /// </summary>
        LibfptrTaxVat18 = 1,

        /// <summary>
        /// НДС 10%
        /// </summary>
        LibfptrTaxVat10 = 2,

        /// <summary>
        /// НДС чека по расч. ставке 18/118
        /// </summary>
        LibfptrTaxVat118 = 3,

        /// <summary>
        /// НДС чека по расч. ставке 10/110
        /// </summary>
        LibfptrTaxVat110 = 4,

        /// <summary>
        /// НДС 0%
        /// </summary>
        LibfptrTaxVat0 = 5,

        /// <summary>
        /// БЕЗ НДС
        /// </summary>
        LibfptrTaxNo = 6,
    }
}
