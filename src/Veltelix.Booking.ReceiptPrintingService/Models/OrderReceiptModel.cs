/*
 * Describes one order to be printed as a sell, return, last or corrected receipt: the event, the
 * buyer contact, the tickets and the payment details.
 */
using System.Collections.Generic;
using Veltelix.Booking.ReceiptPrintingService.Enums;

namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class OrderReceiptModel
    {
        public string EventTitle { get; set; }
        public string EventDate { get; set; }
        public int EventDefaultTariffId { get; set; }
        public string UserPhoneOrEmail { get; set; }
        public double CompanyCommission { get; set; }
        /// <summary>
        /// Each ticket carries its own price, discount, codes, agent type and tariff.
        /// </summary>
        public List<TicketReceiptModel> TicketsInOrder { get; set; }
        public double PaymentSum { get; set; }
        public PaymentType PaymentType { get; set; }
        public bool IsPurchasedByPushkinCard { get; set; }
        public bool IsOnlyElectronicallyReceiptUsed { get; set; }
    }
}
