/*
 * Wraps a ShtrihDriver for a single COM port behind the receipt-printer interface. Initialize must
 * run before any other call: it creates the driver on first use, opens it, and cancels any
 * document left open on the device. Sales and return receipts go through PrintReceipt: open the
 * receipt, register one position per ticket, add a commission position only on sales, record one
 * payment, then close. A correction receipt first registers its correction details and, if any
 * step fails, cancels a receipt still open on the device. Failures reach the caller through the
 * Error event and also as exceptions, which are logged and rethrown.
 */
using System;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;
using Veltelix.ShtrihDriverAdapter;
using Veltelix.ShtrihDriverAdapter.Enum;
using Veltelix.ShtrihDriverAdapter.Model;
using PrintTextParameters = Veltelix.ShtrihDriverAdapter.Model.PrintTextParameters;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public class ShtrihReceiptPrinter : BaseReceiptPrinter, IReceiptPrinter
    {
        private readonly string _comPort;
        private readonly ILogger _logger;
        /// <summary>
        /// Null until the first Initialize call. Later Initialize calls reuse this instance and
        /// only reopen it.
        /// </summary>
        private ShtrihDriver _shtrihDriver;
        public event EventHandler<ServiceErrorEventArgs> Error;

        public string VendorName { get; } = "Shtrih";

        public ShtrihReceiptPrinter(string comPort, ILogger logger, int pictureNumber = 0)
        {
            _comPort = comPort;
            _logger = logger;
        }

        /// <summary>
        /// Safe to call before Initialize because of the null checks. If Close throws, the driver's
        /// Dispose is skipped, and the exception is logged as a warning and rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _shtrihDriver?.Close();
                _shtrihDriver?.Dispose();
            }
            catch (Exception e)
            {
                _logger.Write(new { Message = "Can't close Shtrih driver", Exception = LoggerHelper.UnwindEx(e), e.StackTrace },
                    new[] { "warning", "shtrih-error" });

                throw;
            }
        }

        /// <summary>
        /// Each call reopens the driver and repeats the startup check, so calling it again also
        /// cancels a document that is still open.
        /// </summary>
        public void Initialize()
        {
            if (_shtrihDriver == null)
            {
                _shtrihDriver = new ShtrihDriver(_comPort);
            }

            _shtrihDriver.Open();
            ServiceStartupCheckers();
        }

        /// <summary>
        /// Any state other than Open is reported as a closed shift with DateTime.MinValue as its
        /// opening time.
        /// </summary>
        public ShiftStateInfo GetShiftState()
        {
            var shiftState = _shtrihDriver.GetShiftState();

            if (shiftState.ShiftState == ShiftState.Open)
            {
                return new ShiftStateInfo(true, shiftState.ShiftOpeningTime);
            }

            return new ShiftStateInfo(false, DateTime.MinValue);
        }

        /// <summary>
        /// Raises Error with the Russian message before throwing, so Error subscribers see the
        /// failure even if the caller swallows the exception.
        /// </summary>
        public void CheckDriverIsInitialize()
        {
            if (_shtrihDriver == null)
            {
                OnError("Драйвер Штриха не проинициализирован");
                throw new Exception("Shtrih driver is not initialized");
            }
        }

        public void OperatorLogin(string operatorName, string operatorInn)
        {    
            _shtrihDriver.OperatorLogin(operatorName, operatorInn);
        }

        public void OpenShift()
        {
            _shtrihDriver.OpenShift();
        }

        public void CloseShift()
        {
            _shtrihDriver.CloseShift();
        }

        /// <summary>
        /// Each ticket becomes its own position with quantity 1. For example, three tickets at 500
        /// give three lines at 500 each, not one line with quantity 3.
        /// </summary>
        private static Position CreateTicketPosition(TicketReceiptModel ticket, OrderReceiptModel order)
        {
            return new Position
            {
                Name = GetTicketPositionText(ticket, order),
                Price = ticket.Price,
                Quantity = 1,
                Discount = ticket.Discount,
                TaxType = IntToTaxType(ticket.TaxSystemValue)
            };
        }

        /// <summary>
        /// Tax system value 0 maps to TaxType.Common through IntToTaxType. The commission carries
        /// no discount.
        /// </summary>
        private static Position CreateCommissionPosition(double commissionAmount)
        {
            return new Position
            {
                Name = CompanyCommissionLabel,
                Price = commissionAmount,
                Quantity = 1,
                TaxType = IntToTaxType(0),
            };
        }

        /// <summary>
        /// A commission of zero or less adds no line to the receipt.
        /// </summary>
        private void RegisterCommissionPosition(double companyCommission)
        {
            if (companyCommission > 0)
            {
                _shtrihDriver.RegisterPosition(CreateCommissionPosition(companyCommission));
            }
        }

        /// <summary>
        /// Every payment type other than Cash is sent as a card payment.
        /// </summary>
        private static PaymentType GetPaymentType(Enums.PaymentType orderPaymentType)
        {
            return orderPaymentType == Enums.PaymentType.Cash ? PaymentType.PayCash : PaymentType.PayCard;
        }

        /// <summary>
        /// The driver calls must come in this order: open, positions, payment, close. Nothing here
        /// catches errors, so a failure partway through leaves the receipt open on the device until
        /// the next Initialize cancels it.
        /// </summary>
        private void PrintReceipt(OrderReceiptModel model, ReceiptType receiptType)
        {
            _shtrihDriver.OpenReceipt(receiptType, model.UserPhoneOrEmail);
            foreach (var ticket in model.TicketsInOrder)
            {
                _shtrihDriver.RegisterPosition(CreateTicketPosition(ticket, model));
            }

            // Return receipts list only the tickets, without the commission line.
            if (receiptType == ReceiptType.Sales)
            {
                RegisterCommissionPosition(model.CompanyCommission);
            }

            // The whole PaymentSum is paid with one payment type, whatever the sum of the
            // positions is.
            _shtrihDriver.RegisterPayment(model.PaymentSum, GetPaymentType(model.PaymentType));
            _shtrihDriver.CloseReceipt();
        }

        public void PrintSellReceipt(OrderReceiptModel model, string receiptItemType)
        {
            PrintReceipt(model, ReceiptType.Sales);
        }

        public void PrintReturnReceipt(OrderReceiptModel model, string receiptItemType)
        {
            PrintReceipt(model, ReceiptType.Return);
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            try
            {
                // The correction details go to the driver before the receipt is opened. The
                // receipt then carries no buyer contact and no commission line, only the corrected
                // order's tickets and its single payment.
                _shtrihDriver.RegisterCorrectionInfo(model.CorrectionBasis, model.CorrectionDocumentNumber, model.CorrectionDocumentDate, model.CorrectionType, model.CorrectionSum);
                _shtrihDriver.OpenReceipt(ReceiptType.IncomeCorrection, string.Empty);
                var convertedPaymentType = GetPaymentType(model.ReceiptToCorrect.PaymentType);

                        foreach (var ticket in model.ReceiptToCorrect.TicketsInOrder)
                        {
                            _shtrihDriver.RegisterPosition(CreateTicketPosition(ticket, model.ReceiptToCorrect));
                        }

                        _shtrihDriver.RegisterPayment(model.ReceiptToCorrect.PaymentSum, convertedPaymentType);
                        _shtrihDriver.CloseReceipt();
            }
            catch (Exception e)
            {
                // The error is reported and logged first. A receipt still open on the device is
                // then cancelled, and the original exception is rethrown.
                OnError($"Не удалось зарегистрировать чек в ККТ Штрих: {e.Message}");
                _logger.Write(new {Message = "Can't register correction receipt", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, new[] { "warning", "shtrih-error" });
                // A correction receipt left open on the device is cancelled.
                if (!CheckDocumentClosed())
                {
                    _shtrihDriver.CancelReceipt();
                }
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        public void PrintLastReceipt()
        {
            _shtrihDriver.PrintCopy();
        }

        public void PrintXReport()
        {
            _shtrihDriver.PrintXReportWithoutClearing();
        }

        public void SetCashIncome(double sum)
        {
            _shtrihDriver.CashIncome(sum);
        }

        public void SetCashOutcome(double sum)
        {
            _shtrihDriver.CashOutcome(sum);
        }

        /// <summary>
        /// True when the driver reports no open document. The correction path uses it to decide
        /// whether to cancel.
        /// </summary>
        public bool CheckDocumentClosed()
        {
            return !_shtrihDriver.IsDocumentOpened();
        }

        public void SetEncashmentParameter(bool performEncashment)
        {
        }

        public double GetCashSumInCashDrawer()
        {
            return 0;
        }

        /// <summary>
        /// A non-fiscal document is opened as a receipt of type Get with an empty contact.
        /// EndNonFiscalDocument closes it with CloseReceipt, so each Begin must be paired with an
        /// End.
        /// </summary>
        public void BeginNonFiscalDocument()
        {
            _shtrihDriver.OpenReceipt(ReceiptType.Get, "");
        }

        public void FeedDocument(int count = 1)
        {
            _shtrihDriver.PrintLines(count);
        }

        public void PrintText(string text, PrintAlignment alignment = PrintAlignment.Center)
        {
            _shtrihDriver.PrintString(text);
        }

        public void PrintCuttingLine()
        {
            _shtrihDriver.Cut();
        }

        public void EndNonFiscalDocument()
        {
            _shtrihDriver.CloseReceipt();
        }

        /// <summary>
        /// A new order section starts by feeding one blank line.
        /// </summary>
        public void BeginOrderInReceiptPart()
        {
            FeedDocument(1);
        }

        public void EndOrderInReceiptPart()
        {
            return;
        }

        public void PrintInternalPicture()
        {
        }

        /// <summary>
        /// The barcode's value is printed as a text line, not drawn as a barcode.
        /// </summary>
        public void PrintBarcodeImage(string barcode)
        {
            _shtrihDriver.PrintString(barcode);
        }

        public void PrintQrCodeImage(string qrCode, int scale)
        {
            _shtrihDriver.PrintQrCode(qrCode);
        }

        /// <summary>
        /// Maps 0 to 4 onto the tax systems. Any other value, for example 5, gives the TaxType
        /// whose numeric value is 0.
        /// </summary>
        private static TaxType IntToTaxType(int val)
        {
            switch (val)
            {
                case 0:
                    return TaxType.Common;
                case 1:
                    return TaxType.Simple;
                case 2:
                    return TaxType.SimpleSubtractive;
                case 3:
                    return TaxType.Imputation;
                case 4:
                    return TaxType.Patent;
                default:
                    return 0;
            }


        }


        #region Shtrih service checkers
        /// <summary>
        /// Called from Initialize right after Open. A document left open at the end of a previous
        /// session raises Error and is then cancelled.
        /// </summary>
        private void ServiceStartupCheckers()
        {

            var result = _shtrihDriver.GetOrCheckByte();

            // Если в конце сеанса не был закрыт чек - отменить
            if (_shtrihDriver.IsDocumentOpened())
            {
                OnError("Документ не закрыт!");
                _shtrihDriver.CancelReceipt();
            }
        }
        #endregion
        /// <summary>
        /// Произошла ошибка драйвера касс
        /// </summary>
        /// <param name="message">Рантаймовый коммент, почему устройство все
        /// таки не работает</param>
        private void OnError(string message)
        {
            // Does nothing when Error has no subscribers.
            Error?.Invoke(this, new ServiceErrorEventArgs(message));
        }

        /// <summary>
        /// Печатает текст чека эквайринг-терминала. Текст чека можно найти в результате транзакции.
        /// </summary>
        /// <param name="text">Текст</param>
        public void PrintPaymentTerminalReceipt(string text)
        {
            // The terminal's receipt text goes through PrintText as a single centered call to
            // PrintString.
            PrintText(text, PrintAlignment.Center);
        }
    }
}
