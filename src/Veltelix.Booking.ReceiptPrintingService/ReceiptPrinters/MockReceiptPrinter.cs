/*
 * Stands in for a real cash register by appending a text trace of each call to
 * mock-receipt-ribbon.txt in the application's base directory. Shift state is kept in memory, and
 * OpenShift and CloseShift enforce the open/close order by raising Error and then throwing, so
 * callers can exercise the same failure paths as with a device. Receipts are written as indented
 * JSON of their models between start and stop markers. Reports, barcodes and cash operations write
 * a marker line, while login, pictures and non-fiscal document bounds do nothing. Queries return
 * fixed answers: every document counts as closed and the cash drawer always holds 0.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public class MockReceiptPrinter : IReceiptPrinter
    {
        /// <summary>
        /// In-memory shift flag; the opening time below is null while the shift is closed.
        /// </summary>
        private bool _shiftIsOpen;
        private DateTime? _shiftOpeningTime;

        private readonly string _outputFilePath;

        public MockReceiptPrinter()
        {
            // The same file is appended to across runs and is never cleared by this class.
            _outputFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"mock-receipt-ribbon.txt");
        }

        public void Dispose()
        {
            // Пусто намеренно
        }

        public event EventHandler<ServiceErrorEventArgs> Error;
        public string VendorName { get; } = "Mock";

        public void Initialize()
        {
            return;
        }

        public void CheckDriverIsInitialize()
        {
            return;
        }

        public void OperatorLogin(string operatorName, string operatorInn)
        {
            return;
        }

        /// <summary>
        /// * Смена - это единица отчетности в кассовом ведении
        /// "Открытая смена" - это смена, в рамках которой можно выполнять любые действия.
        /// 
        /// * "Закрытая смена" - это смена, в рамках которой инициализация устройства лишь регистрирует пользователя в устройстве.
        /// Смену необходимо явно открывать при помощи метода OpenShift()
        /// * В течение смены на всех чеках указывается порядковый номер смены.
        /// На кассах Атол порядковый номер смены так же отображается в Z отчете - в параметрах "Номер смен. с сформ.отчетами в ФН"
        /// и "Номер текущей (открытой) смены". Z - отчет формируется при закрытии смены.
        /// </summary>
        public void OpenShift()
        {
            // A second OpenShift without CloseShift raises Error and throws, leaving the current
            // state untouched.
            if (_shiftIsOpen)
            {
                OnError("Shift is already open.");
                throw new Exception("Shift is already open.");
            }

            _shiftIsOpen = true;
            // Local time, matching what GetShiftState later returns.
            _shiftOpeningTime = DateTime.Now;
            Print("Open shift");
        }

        /// <summary>
        /// <see cref="OpenShift"/>
        /// </summary>
        public void CloseShift()
        {
            // Closing a shift that is not open raises Error and throws without writing to the
            // file.
            if (!_shiftIsOpen)
            {
                OnError("Shift is not open!");
                throw new Exception("Shift is not open!");
            }

            _shiftIsOpen = false;
            _shiftOpeningTime = null;
            Print("Close shift");
        }

        public void PrintSellReceipt(OrderReceiptModel model, string receiptItemType)
        {
            Print("Start printing sell receipt.");
            Print("OrderReceiptModel: ");
            Print(JsonConvert.SerializeObject(model, Formatting.Indented));

            // Commission is written on its own line only when positive, in addition to the JSON
            // that already contains it.
            if (model.CompanyCommission > 0)
            {
                Print($"CompanyCommission: {model.CompanyCommission}");
            }

            Print("Stop printing sell receipt.");
        }

        public void PrintReturnReceipt(OrderReceiptModel model, string receiptItemType)
        {
            Print("Start printing return receipt.");
            Print("OrderReceiptModel: ");
            Print(JsonConvert.SerializeObject(model, Formatting.Indented));
            Print("Stop printing return receipt.");
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            Print("Start sell correction receipt.");
            Print("SellCorrectionReceiptModel: ");
            Print(JsonConvert.SerializeObject(model, Formatting.Indented));
            Print("Stop sell correction receipt.");
        }

        public void PrintLastReceipt()
        {
            Print("***Last receipt here***");
        }

        public void PrintXReport()
        {
            Print("***X Report here***");
        }

        public void SetCashIncome(double sum)
        {
            Print($"$Cash income {sum}");
        }

        public void SetCashOutcome(double sum)
        {
            Print($"$Cash outcome {sum}");
        }

        public bool CheckDocumentClosed()
        {
            // Always true, so callers never see an unfinished document.
            return true;
        }

        public void SetEncashmentParameter(bool performEncashment)
        {
            Print($"$Set encashment to {performEncashment}");
        }

        public double GetCashSumInCashDrawer()
        {
            // Always 0, whatever cash operations were written.
            return 0;
        }

        public void BeginNonFiscalDocument()
        {
        }

        public void FeedDocument(int count = 1)
        {
            // Writes one empty line whatever count is passed.
            PrintText("");
        }

        public void PrintText(string text, PrintAlignment alignment = PrintAlignment.Center)
        {
            // Alignment is ignored; the text is written as given.
            Print(text);
        }

        public void PrintCuttingLine()
        {
            PrintText("---8<---");
        }

        public void EndNonFiscalDocument()
        {
        }

        public void BeginOrderInReceiptPart()
        {
        }

        public void EndOrderInReceiptPart()
        {
        }

        public void PrintInternalPicture()
        {
        }

        public void PrintBarcodeImage(string barcode)
        {
            Print("***Barcode image here***");
            Print(barcode);
        }

        public void PrintQrCodeImage(string qrCode, int scale)
        {
            Print("***QR code image here***");
            Print(qrCode);
        }

        public ShiftStateInfo GetShiftState()
        {
            // A closed shift reports default(DateTime), which equals DateTime.MinValue, as the
            // Atol printer does.
            return new ShiftStateInfo(_shiftIsOpen, _shiftOpeningTime ?? default(DateTime));
        }

        public void PrintPaymentTerminalReceipt(string text)
        {
            PrintText(text);
        }

        private void Print(string text)
        {
            // AppendAllLines creates the file if it is missing and opens and closes it on every
            // call.
            File.AppendAllLines(_outputFilePath, new[] {text});
        }

        private void OnError(string message)
        {
            // With no subscribers attached, the message is silently dropped.
            Error?.Invoke(this, new ServiceErrorEventArgs(message));
        }
    }
}
