/*
 * Requires a non-empty operator name and INN and a non-negative cash limit.
 */
using FluentValidation;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Validators
{
    #pragma warning disable 1591

    public class OperatorLoginModelValidator : AbstractValidator<OperatorLoginModel>
    {
        public OperatorLoginModelValidator()
        {
            RuleFor(x => x.OperatorName).NotEmpty();
            RuleFor(x => x.OperatorInn).NotEmpty();
            // Zero is allowed, and the service reads it as no cash limit.
            RuleFor(x => x.CashLimit).GreaterThanOrEqualTo(0);
        }
    }

    #pragma warning restore 1591
}
