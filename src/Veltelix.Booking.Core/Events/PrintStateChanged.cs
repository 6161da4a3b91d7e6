/*
 * Event data reporting a ticket's new print state as free-form text.
 */
using System;
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core.Events
{
    public class PrintStateChanged : EventArgs
    {
        public string State { get; set; }

        public PrintingTicketInfo PrintingTicketInfo { get; set; }
    }
}
