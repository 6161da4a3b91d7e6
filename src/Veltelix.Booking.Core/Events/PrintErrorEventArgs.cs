/*
 * Event data for a failed print: the error message, a redirect URL and the affected ticket.
 */
using System;
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core.Events
{
    public class PrintErrorEventArgs : EventArgs
    {
        public string Message { get; set; }

        public string RedirectUrl { get; set; }

        public PrintingTicketInfo Ticket { get; set; }
    }
}
