using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public abstract class BaseReceiptPrinter
    {
        public const string CompanyCommissionLabel = "Комиссия организатора";

        /// <summary>
        /// Собираем название позиции для чека со всеми данными, как в печатном билете:
        /// Название типa билета + ряд + место + название мероприятия
        /// Используется как в продаже, так и при возврате
        /// </summary>
        /// <param name="ticket">Информация, которая связана с билетом</param>
        /// <param name="order">Информация, которая связана с заказом</param>
        /// <returns>Текст позиции билета для последующей печати в чеке</returns>
        protected static string GetTicketPositionText(TicketReceiptModel ticket, OrderReceiptModel order)
        {
            // The text is built as zone, ticket type, then row and seat when present, then the
            // event title; for example "Партер Взрослый ряд 5 место 12 Концерт".
            var result = ticket.ZoneName + " " + ticket.TicketType;

            // A blank or whitespace-only row or seat is left out entirely.
            if (!string.IsNullOrWhiteSpace(ticket.RowNumber))
            {
                result += " ряд " + ticket.RowNumber;
            }

            if (!string.IsNullOrWhiteSpace(ticket.SeatNumber))
            {
                result += " место " + ticket.SeatNumber;
            }

            result += " " + order.EventTitle;

            return result;
        }
    }
}
