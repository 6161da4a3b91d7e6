/*
 * Requires a correction basis, a document number and a document date, and checks the receipt being
 * corrected with the full order rules, its tickets included.
 */
using FluentValidation;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Validators
{
    #pragma warning disable 1591

    public class SellCorrectionReceiptModelValidator : AbstractValidator<SellCorrectionReceiptModel>
    {
        public SellCorrectionReceiptModelValidator()
        {
            RuleFor(x => x.CorrectionBasis).NotEmpty();
            RuleFor(x => x.CorrectionDocumentNumber).NotEmpty();
            RuleFor(x => x.CorrectionDocumentDate).NotEmpty();
            RuleFor(x => x.ReceiptToCorrect).SetValidator(new OrderReceiptModelValidator());
        }
    }

    #pragma warning restore 1591
}
