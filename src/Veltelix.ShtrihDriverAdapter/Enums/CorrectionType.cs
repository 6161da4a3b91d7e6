/*
 * Correction kinds, cast to int for Driver.CorrectionType in correction receipts.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum CorrectionType
    {
        Self = 0,
        Instruction = 1
    }
}
