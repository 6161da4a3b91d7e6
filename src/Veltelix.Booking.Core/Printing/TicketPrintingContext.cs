/*
 * Per-ticket drawing arguments: Index is the ticket's slot on the current page, and X, Y and
 * IntervalBetweenTickets arrive in device pixels.
 */
using System.Drawing;

namespace Veltelix.Booking.Core.Printing
{
    public class TicketPrintingContext
    {
        public Graphics Graphics { get; set; }
        public int Index { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float IntervalBetweenTickets { get; set; }
    }
}
