/*
 * Requires an event title and date and a non-negative payment sum, and applies the ticket rules to
 * every ticket in the order.
 */
using FluentValidation;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Validators
{
    #pragma warning disable 1591

    public class OrderReceiptModelValidator : AbstractValidator<OrderReceiptModel>
    {
        public OrderReceiptModelValidator()
        {
            RuleFor(x => x.EventTitle).NotEmpty();
            RuleFor(x => x.EventDate).NotEmpty();
            // Zero passes here, although the service refuses zero-sum returns.
            RuleFor(x => x.PaymentSum).GreaterThanOrEqualTo(0);
            RuleForEach(x => x.TicketsInOrder).SetValidator(new TicketReceiptModelValidator());
        }
    }

    #pragma warning restore 1591
}
