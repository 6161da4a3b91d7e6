/*
 * Plain data shapes: a wrapper holding a sequence of ticket entries, each pairing a ticket payload
 * with a printing configuration string, an order number and optional blank fields.
 */
using System.Collections.Generic;

namespace Veltelix.Booking.Core.Model.DTO
{
    public class GetTicketsForNativePrintingVM
    {
        public IEnumerable<GetTicketsForNativePrintingOrderedTicketVM> Tickets { get; set; }
    }

    public class GetTicketsForNativePrintingOrderedTicketVM
    {
        /// <summary>
        /// Typed as object, so any payload shape passes through unchecked.
        /// </summary>
        public object Ticket { get; set; }
        public string PrintingConfiguration { get; set; }
        public int OrderNumber { get; set; }
        public int? BsoNumber { get; set; }
        public string UserOrderLastPrintTime { get; set; }

        public int Id { get; set; }
        public int? BsoId { get; set; }
    }
}
