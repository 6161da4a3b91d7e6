/*
 * Holds options that control what is printed on receipts and tickets.
 */
namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class PrintingParameters
    {
        public bool PrintEventHeader { get; set; }
        public bool PrintTickets { get; set; }
        public bool PrintBarcodeOnTicket { get; set; }
        /// <summary>
        /// Scale passed with the QR code to IReceiptPrinter.PrintQrCodeImage.
        /// </summary>
        public int QrCodeScale { get; set; }
        public bool PrintPictureOnTicket { get; set; }
        /// <summary>
        /// Nullable, so a picture number can be left unset.
        /// </summary>
        public int? PictureNumber { get; set; }
        public string ReceiptItemType { get; set; }
        public bool PrintTicketPrice { get; set; }
    }
}
