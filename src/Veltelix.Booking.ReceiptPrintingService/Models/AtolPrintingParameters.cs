namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    /// <summary>
    /// Параметры печати на АТОЛ'е.
    /// </summary>
    public class AtolPrintingParameters
    {
        #region Properties

        /// <summary>
        /// Печатать ли на чеке заголовок эвента.
        /// </summary>
        public bool PrintEventHeader { get; set; }

        /// <summary>
        /// Печатать ли на чеке информацию о билетах.
        /// </summary>
        public bool PrintTickets { get; set; }

        /// <summary>
        /// Печатать ли на чеке штрих-код самого билета.
        /// </summary>
        public bool PrintBarcodeOnTicket { get; set; }

        /// <summary>
        /// Размер штрих-кода (QR) для билета.
        /// </summary>
        public int QrCodeScale { get; set; }

        /// <summary>
        /// Печатать ли на чеке изображение из картинки.
        /// </summary>
        public bool PrintPictureOnTicket { get; set; }

        /// <summary>
        /// Номер картинки для печати на чеке.
        /// </summary>
        public int? PictureNumber { get; set; }

        #endregion
    }
}
