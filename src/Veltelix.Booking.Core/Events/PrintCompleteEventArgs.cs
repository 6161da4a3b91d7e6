/*
 * Event data carrying the ticket whose print job has finished.
 */
using System;
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core.Events
{
    public class PrintCompleteEventArgs : EventArgs
    {
        public PrintingTicketInfo PrintingTicketInfo { get; set; }
    }
}
