/*
 * Data passed between callers and the printing service: session snapshots, shift and cash
 * requests, orders with their tickets, and error event payloads.
 */
using System;
using Veltelix.Booking.AtolPrintingService.Enums;

namespace Veltelix.Booking.AtolPrintingService.Models
{
    /// <summary>
    /// Snapshot returned by GetOperatorSessionInfo; changing it does not affect the service.
    /// </summary>
    public class OperatorSessionInfoModel
    {
        public bool ShiftIsOpened { get; set; }
        public double CashLimit { get; set; }
        public double CashAmount { get; set; }
        public DateTime? ShiftOpeningTime { get; set; }
    }

    public class OpenShiftModel
    {
        public string OperatorName { get; set; }
        public string OperatorInn { get; set; }
        public double CashLimit { get; set; }
    }

    public class CloseShiftModel
    {
        /// <summary>
        /// When true, CloseShift asks the device to encash and resets the tracked cash to zero.
        /// </summary>
        public bool PerformEncashment { get; set; }
    }

    public class CashSumModel
    {
        public double Sum { get; set; }
    }

    /// <summary>
    /// Ticket prices drive cash tracking and the limit check, while PaymentSum is what gets
    /// registered as paid; UserPhoneOrEmail is used only for the electronic copy.
    /// </summary>
    public class OrderReceiptModel
    {
        public string EventTitle { get; set; }
        public string EventDate { get; set; }

        public bool SendElectronicalReceipt { get; set; }
        public string UserPhoneOrEmail { get; set; }

        public System.Collections.Generic.List<TicketReceiptModel> TicketsInOrder { get; set; }
        public double PaymentSum { get; set; }
        public PaymentType PaymentType { get; set; }
    }

    public class TicketReceiptModel
    {
        public string TicketType { get; set; }

        public string RowNumber { get; set; }
        public string SeatNumber { get; set; }

        public double Price { get; set; }

        /// <summary>
        /// Values for the Code128 barcode and the QR code, printed only when barcode printing is
        /// enabled.
        /// </summary>
        public string BarcodeKey { get; set; }
        public string QrCodeKey { get; set; }
    }

    public class AtolErrorEventArgs
    {
        public string Message { get; set; }
    }
}
