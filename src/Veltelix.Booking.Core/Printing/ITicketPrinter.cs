/*
 * Contract for a printer that exposes its ticket and renders it into a supplied printing context.
 */
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core.Printing
{
    public interface ITicketPrinter
    {
        PrintingTicketInfo PrintingTicketInfo { get; }

        void Render(TicketPrintingContext ctx);
    }
}
