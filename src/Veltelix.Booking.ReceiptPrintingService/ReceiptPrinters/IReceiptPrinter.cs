/*
 * Defines the vendor-level printer contract that ReceiptPrinterFactory returns for the mock, Atol
 * and Shtrih types. It covers fiscal work (operator login, shifts, receipts, cash movements, X
 * reports) and queries for shift state, drawer cash and whether a document is closed. It also
 * covers low-level non-fiscal output: text, feeds, cutting lines, pictures, barcodes and QR codes.
 * Errors surface through the Error event.
 */
using Veltelix.Booking.ReceiptPrintingService.Models;
using System;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public interface IReceiptPrinter : IDisposable
    {
        event EventHandler<ServiceErrorEventArgs> Error;

        string VendorName { get; }
        void Initialize();
        void CheckDriverIsInitialize();
        void OperatorLogin(string operatorName, string operatorInn);
        void OpenShift();
        void CloseShift();
        void PrintSellReceipt(OrderReceiptModel model, string receiptItemType);
        void PrintReturnReceipt(OrderReceiptModel model, string receiptItemType);
        void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model);
        void PrintLastReceipt();
        void PrintXReport();
        void SetCashIncome(double sum);
        void SetCashOutcome(double sum);
        bool CheckDocumentClosed();
        void SetEncashmentParameter(bool performEncashment);
        double GetCashSumInCashDrawer();
        /// <summary>
        /// Non-fiscal output is bracketed by a Begin call and an End call.
        /// </summary>
        void BeginNonFiscalDocument();
        void FeedDocument(int count = 1);
        /// <summary>
        /// Alignment defaults to Center when omitted.
        /// </summary>
        void PrintText(string text, PrintAlignment alignment = PrintAlignment.Center);
        void PrintCuttingLine();
        void EndNonFiscalDocument();
        void BeginOrderInReceiptPart();
        void EndOrderInReceiptPart();
        void PrintInternalPicture();
        void PrintBarcodeImage(string barcode);
        void PrintQrCodeImage(string qrCode, int scale);
        void PrintPaymentTerminalReceipt(string text);
        ShiftStateInfo GetShiftState();
    }

    /// <summary>
    /// Alignment for PrintText.
    /// </summary>
    public enum PrintAlignment
    {
        Left,
        Center,
        Right
    }
}
