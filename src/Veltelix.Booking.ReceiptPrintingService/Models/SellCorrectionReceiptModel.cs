/*
 * Adds correction details (basis, document number and date, and type) to the order receipt being
 * corrected.
 */
using System;
using Veltelix.Booking.ReceiptPrintingService.Enums;

namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class SellCorrectionReceiptModel
    {
        public string CorrectionBasis { get; set; }
        public string CorrectionDocumentNumber { get; set; }
        public DateTime CorrectionDocumentDate { get; set; }
        public CorrectionType CorrectionType { get; set; }
        /// <summary>
        /// The original order that the correction receipt is based on.
        /// </summary>
        public OrderReceiptModel ReceiptToCorrect { get; set; }
    }
}
