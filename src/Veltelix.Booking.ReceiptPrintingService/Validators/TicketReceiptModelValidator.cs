/*
 * Requires a ticket type, barcode key and QR code key, and a non-negative price and discount, each
 * checked separately.
 */
using FluentValidation;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Validators
{
    #pragma warning disable 1591
    public class TicketReceiptModelValidator : AbstractValidator<TicketReceiptModel>
    {
        public TicketReceiptModelValidator()
        {
            RuleFor(x => x.TicketType).NotEmpty();
            RuleFor(x => x.Price).GreaterThanOrEqualTo(0);
            RuleFor(x => x.Discount).GreaterThanOrEqualTo(0);
            RuleFor(x => x.BarcodeKey).NotEmpty();
            RuleFor(x => x.QrCodeKey).NotEmpty();
        }
    }

    #pragma warning restore 1591
}
