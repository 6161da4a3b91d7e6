/*
 * Distinguishes the two kinds of correction a sell-correction receipt can have.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Enums
{
    public enum CorrectionType
    {
        Self,
        Instruction
    }   
}
