/*
 * Ticket data shared by the print queue, ticket printers and printing events. Ticket.Number keys
 * the printer dictionary, Ticket.Id is sent when a blank is requested, and the blank fields are
 * overwritten with what the server assigns.
 */
namespace Veltelix.Booking.Core.Services
{
    public class PrintingTicketInfo
    {
        public class EventInfo
        {
            public string Title { get; set; }
        }

        public class TicketInfo
        {
            public string Title { get; set; }
            public string Number { get; set; }
            public string SeatInfo { get; set; }
            public int? BsoNumber { get; set; }
            public int? UserOrderId { get; set; }
            public string Series { get; set; }
            public string UserOrderLastPrintTime { get; set; }
            /// <summary>
            /// Must hold a value when blanks are requested, since PrintingService reads Id.Value.
            /// </summary>
            public int? Id { get; set; }
            public int? BsoId { get; set; }
        }

        public EventInfo Event { get; set; }
        public TicketInfo Ticket { get; set; }
    }
}
