/*
 * Accepts a cash sum model only when its sum is zero or greater, so zero passes and any negative
 * amount fails.
 */
using FluentValidation;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Validators
{
    #pragma warning disable 1591

    public class CashSumModelValidator : AbstractValidator<CashSumModel>
    {
        public CashSumModelValidator()
        {
            RuleFor(x => x.Sum).GreaterThanOrEqualTo(0);
        }
    }

    #pragma warning restore 1591
}
