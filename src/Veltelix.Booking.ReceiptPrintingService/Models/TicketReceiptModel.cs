/*
 * Holds the printable and fiscal details of a single ticket within an order.
 */
using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class TicketReceiptModel
    {
        public string TicketType { get; set; }
        public string RowNumber { get; set; }
        public string SeatNumber { get; set; }
        public string ZoneName { get; set; }
        public double Price { get; set; }
        public double Discount { get; set; }
        public string BarcodeKey { get; set; }
        public string QrCodeKey { get; set; }
        /// <summary>
        /// Uses the AgentType enum from the AtolDriverAdapter namespace.
        /// </summary>
        public AgentType AgentType { get; set; }
        public string Inn { get; set; }
        /// <summary>
        /// Compare with OrderReceiptModel.EventDefaultTariffId, the event's default tariff.
        /// </summary>
        public int TariffId { get; set; }
        public string Tariff { get; set; }
    }
}
