/*
 * Tax kinds; holds a single member equal to zero.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum TaxType
    {
        LibfptrTaxNo = 0
    }
}
