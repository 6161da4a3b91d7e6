using System.Drawing.Imaging;
using System.Drawing.Text;
using BarcodeLib;

namespace Veltelix.TicketGenerator.Helpers
{
    /// <summary>
    /// Selects which barcode kind is printed on a ticket.
    /// </summary>
    public enum BarcodeType
    {
        Code128b,
        /// <summary>
        /// Retail-style numeric code.
        /// </summary>
        Ean13
    }
}
