/*
 * A printer that draws nothing. PrintingService still dequeues it, raises completion for its
 * ticket and counts it toward the page's ticket limit.
 */
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core.Printing
{
    public class EmptyTicketPrinter : ITicketPrinter
    {
        private readonly PrintingTicketInfo _printingTicketInfo;

        public EmptyTicketPrinter(PrintingTicketInfo printingTicketInfo)
        {
            _printingTicketInfo = printingTicketInfo;
        }

        public PrintingTicketInfo PrintingTicketInfo
        {
            get { return _printingTicketInfo; }
        }

        public void Render(TicketPrintingContext ctx)
        {
          
        }
    }
}
