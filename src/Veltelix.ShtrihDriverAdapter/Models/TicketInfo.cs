/*
 * Groups a title with barcode and QR text strings.
 */
namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class TicketInfo
    {
        public string Title { get; set; }

        public string Barcode { get; set; }

        public string QR { get; set; }
    }
}
