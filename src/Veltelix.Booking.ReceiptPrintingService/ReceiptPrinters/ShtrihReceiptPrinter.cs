/*
 * Drives a Shtrih-M fiscal cash register through the ShtrihDriver adapter on the configured port
 * at 115200 baud. Unlike the Atol printer, it builds a whole Receipt or CorrectionInfo object and
 * hands it to the driver in one call, so opening, positions, payment and closing all happen inside
 * the adapter. EnsureDriver creates the driver lazily, first in the constructor, where a failure
 * is only reported and logged, and again in Initialize, which then checks the device. Operator
 * login, non-fiscal document bounds and stored pictures are empty methods here, and the cutting
 * line is a printed text marker between blank lines.
 */
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;
using Veltelix.ShtrihDriverAdapter;
using Veltelix.ShtrihDriverAdapter.Enums;
using Veltelix.ShtrihDriverAdapter.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public class ShtrihReceiptPrinter : BaseReceiptPrinter, IReceiptPrinter
    {
        /// <summary>
        /// Created once by EnsureDriver and reused afterwards; null until creation succeeds.
        /// </summary>
        private ShtrihDriver _shtrihMDriver;

        private readonly string _comPort;
        private readonly ILogger _logger;

        public event EventHandler<ServiceErrorEventArgs> Error;
        /// <summary>
        /// Text printed between two paper feeds as the separator between receipt parts.
        /// </summary>
        const string CuttingLine = "----8<----";

        public string VendorName => "Shtrih";

        public ShtrihReceiptPrinter(string comPort, ILogger logger)
        {
            _logger = logger;
            _comPort = comPort;
            try
            {
                // If creation fails, the driver stays null and Initialize retries.
                EnsureDriver();
            }
            catch (Exception ex)
            {
                OnError($"Не удалось инициализировать драйвер ККТ ШтрихМ: {ex.Message}");
                _logger.Write(new { Message = "Can't initialize ShtrihM driver", Exception = LoggerHelper.UnwindEx(ex), ex.StackTrace }, new[] { "warning", "shtrih-error" });
            }
        }

        public void Dispose()
        {
            try
            {
                // Only Close is called; a failure is raised through Error, logged and rethrown.
                _shtrihMDriver?.Close();
            }
            catch (Exception ex)
            {
                OnError($"Не удалось отключить драйвер ККТ ШТРИХ-М: {ex.Message}");
                _logger.Write(new { Message = "Can't close shtrih driver", Exception = LoggerHelper.UnwindEx(ex), ex.StackTrace }, new[] { "warning", "shtrih-error" });
                throw;
            }
        }

        private void EnsureDriver()
        {
            // An existing driver is kept, so repeated calls never create a second instance.
            _shtrihMDriver = _shtrihMDriver ??
                            new ShtrihDriver(_comPort, SettingsBaudRate.LibfptrPortBr115200);
        }

        public void Initialize()
        {
            EnsureDriver();
            // Device check failures propagate to the caller.
            _shtrihMDriver.CheckDevice();
        }

        public void CheckDriverIsInitialize()
        {
            if (_shtrihMDriver == null)
            {
                OnError($"Драйвер ШТРИХ-М не инициализирован");
                throw new Exception("Shtrih driver is not initialized");
            }
        }

        public void OperatorLogin(string operatorName, string operatorInn)
        {
            //Not supported by Shtrih
        }

        public void OpenShift()
        {
            _shtrihMDriver.OpenShift();
        }

        public void CloseShift()
        {
            // Closing is sent only for an opened or expired shift; any other state throws with the
            // driver's own state description.
            var state = _shtrihMDriver.GetShiftState();

            if (state.ShiftStateCode == StateShift.Opened || state.ShiftStateCode == StateShift.Expired)
                _shtrihMDriver.CloseShift();
            else
                throw new Exception($"Не удалось закрыть смену в ККТ ШТРИХ-М: {state.ShiftStateCodeDescription}");
        }

        private static ItemType GetReceiptItemType(string receiptItemType)
        {
            // Matching is exact and case-sensitive: null or any unlisted text falls back to
            // Product.
            switch (receiptItemType)
            {
                case "Service":
                    return ItemType.Service;
                case "Product":
                    return ItemType.Product;
                default:
                    return ItemType.Product;
            }
        }

        /// <summary>
        /// Converts by numeric value, so the mapping holds only as far as both enums share the same
        /// numbers.
        /// </summary>
        private static TypeClose GetTypeClose(Enums.PaymentType orderPaymentType) => (TypeClose)(int)orderPaymentType;

        public void PrintSellReceipt(OrderReceiptModel model, string receiptItemType)
        {
            // Converted once and shared by every ticket of the receipt.
            var receiptItemTypeEnumValue = GetReceiptItemType(receiptItemType);
            // Prices are converted to decimal, and unlike the Atol path the price is not reduced
            // by the discount; the discount travels in its own field.
            var receipt = new Receipt()
            {
                TypeClose = GetTypeClose(model.PaymentType),
                Tickets =
                    model.TicketsInOrder.Select(t => new Ticket
                    {
                        Price = (decimal)t.Price,
                        Discount = (decimal)t.Discount,
                        Title = GetTicketPositionText(t, model),
                        INN = t.Inn,
                        AgentType = (int)t.AgentType,
                        ItemType = receiptItemTypeEnumValue
                    })
                        .ToList()
            };
            // The commission line, if any, is appended after the tickets.
            AddCommissionPosition(ref receipt, model.CompanyCommission);

            _shtrihMDriver.PrintSellReceipt(receipt);
        }

        public void PrintReturnReceipt(OrderReceiptModel model, string receiptItemType)
        {
            // Return positions carry only price, discount and title, and no commission line is
            // added.
            var receipt = new Receipt()
            {
                TypeClose = GetTypeClose(model.PaymentType),
                Tickets =
                    model.TicketsInOrder.Select(t => new Ticket
                    {
                        Price = (decimal)t.Price,
                        Discount = (decimal)t.Discount,
                        Title = GetTicketPositionText(t, model)
                    })
                    .ToList()
            };

            _shtrihMDriver.PrintReturnSellReceipt(receipt);
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            // One correction covering the whole PaymentSum; the correction type is converted
            // between enums by numeric value.
            var correctionInfo = new CorrectionInfo()
            {
                CorrectionBasis = model.CorrectionBasis,
                CorrectionDate = model.CorrectionDocumentDate,
                CorrectionType = (ShtrihDriverAdapter.Enums.CorrectionType)model.CorrectionType,
                DocumentNumber = model.CorrectionDocumentNumber,
                Price = (decimal)model.ReceiptToCorrect.PaymentSum,
                TypeClose = GetTypeClose(model.ReceiptToCorrect.PaymentType)
            };
            _shtrihMDriver.PrintSellCorrectionReceipt(correctionInfo);
        }

        public void PrintLastReceipt()
        {
            _shtrihMDriver.PrintLastReceipt();
        }

        public void PrintXReport()
        {
            _shtrihMDriver.PrintXReport();
        }

        public void SetCashIncome(double sum)
        {
            // A double-to-decimal cast throws OverflowException for NaN, infinity or values
            // outside decimal's range; SetCashOutcome uses the same cast.
            _shtrihMDriver.CashIncome((decimal)sum);
        }

        public void SetCashOutcome(double sum)
        {
            _shtrihMDriver.CashOutcome((decimal)sum);
        }

        public bool CheckDocumentClosed()
        {
            return _shtrihMDriver.CheckDocumentClosed();
        }

        public void SetEncashmentParameter(bool performEncashment)
        {
            _shtrihMDriver.SetEncashmentParameter(performEncashment);
        }

        public double GetCashSumInCashDrawer()
        {
            // The driver's decimal sum is returned as a double.
            return (double)_shtrihMDriver.GetCashSumInCashDrawer();
        }

        public void BeginNonFiscalDocument()
        {
            //Not supported, так как перед печатью не обязательно проверять сквозной номер чека. 
        }

        public void FeedDocument(int count = 1)
        {
            // The count goes to the driver unchanged.
            _shtrihMDriver.FeedDocument(count);
        }

        public void PrintText(string text, PrintAlignment alignment = PrintAlignment.Center)
        {
            // Alignment is ignored; the driver prints the text as given.
            _shtrihMDriver.PrintText(text);
        }

        public void PrintCuttingLine()
        {
            _shtrihMDriver.FeedDocument(1);
            _shtrihMDriver.PrintText(CuttingLine);
            _shtrihMDriver.FeedDocument(1);
        }

        public void EndNonFiscalDocument()
        {
            //Not supported
        }

        public void BeginOrderInReceiptPart()
        {
            // Each order section starts with a cutting line and ends with one paper feed.
            PrintCuttingLine();
        }

        public void EndOrderInReceiptPart()
        {
            FeedDocument(1);
        }

        public void PrintInternalPicture()
        {
            //Not supported in ShtrihM driver yet
        }

        public void PrintBarcodeImage(string barcode)
        {
            // Only the value is set; the other barcode parameters keep the defaults of the
            // parameters object.
            _shtrihMDriver.PrintBarcode(new PrintBarcodeParameters()
            {
                Value = barcode
            });
        }

        public void PrintQrCodeImage(string qrCode, int scale)
        {
            // QR codes use a separate driver call from PrintBarcode, with the scale passed
            // unchanged.
            _shtrihMDriver.PrintQR(new PrintBarcodeParameters()
            {
                Value = qrCode,
                Scale = scale
            });
        }

        public ShiftStateInfo GetShiftState()
        {
            var shtrihShiftState = _shtrihMDriver.GetShiftState();
            // The driver's open flag and opening time are used as they are.
            return new ShiftStateInfo(shtrihShiftState.ShiftIsOpened, shtrihShiftState.ShiftOpeningTime);
        }

        private void OnError(string message)
        {
            Error?.Invoke(this, new ServiceErrorEventArgs(message));
        }

        public void PrintPaymentTerminalReceipt(string text)
        {
            // Runs of two or more spaces shrink to one, the text splits on CRLF only, and each
            // line is trimmed; for example "TOTAL    100.00\r\n  APPROVED" prints "TOTAL 100.00"
            // and "APPROVED", and a bare LF stays inside its line.
            text = Regex.Replace(text, "[ ]{2,}", " ");
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);

            foreach (var item in lines)
                _shtrihMDriver.PrintText(item.Trim());
        }

        private void AddCommissionPosition(ref Receipt receipt, double companyCommission)
        {
            // Only a positive commission adds a line, marked as a service with agent type 0 and no
            // INN.
            if (companyCommission > 0)
                receipt.Tickets.Add(new Ticket
                {
                    Price = (decimal)companyCommission,
                    Discount = decimal.Zero,
                    Title = CompanyCommissionLabel,
                    AgentType = 0,
                    ItemType = ItemType.Service
                });
        }
    }
}
