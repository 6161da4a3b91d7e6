/*
 * Three lines of text that PrintOrderInfo prints in order: title, date, ticket info.
 */
namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class OrderInfo
    {
        public string Title { get; set; }

        public string Date { get; set; }

        public string TicketInfo { get; set; }
    }
}
