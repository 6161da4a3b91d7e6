/*
 * Runs cashier work on a receipt printer: device start-up, operator login, opening and closing
 * shifts, sale, return and correction receipts, cash deposits and withdrawals, and non-fiscal
 * ticket stubs. Shift flags, operator credentials, the cash limit and a cached drawer total live
 * in fields; the drawer total is re-read from the device after start, shift close, fiscal receipts
 * and cash moves. StartService should run first, OperatorLogin supplies the credentials later
 * calls send to the device again, and SetUpReceiptPrintingParameters must come before any printing
 * that reads the parameters. Most failures are logged, reported through ReceiptServiceError with a
 * Russian message, and rethrown.
 */
using System;
using System.Linq;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters;
using Veltelix.Logger;

namespace Veltelix.Booking.ReceiptPrintingService
{
    #pragma warning disable 1591

    /// <summary>
    /// Keeps shift, operator and cash-drawer state in memory alongside the printer; the state
    /// changes only after a printer call succeeds.
    /// </summary>
    public class ReceiptPrintingService : IReceiptPrintingService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Null until SetUpReceiptPrintingParameters runs; sale, return and last-receipt printing
        /// read it without a null check, so it must be set first.
        /// </summary>
        private PrintingParameters _printingParameters;
        private readonly IReceiptPrinter _receiptPrinter;
        /// <summary>
        /// Set with the INN by OperatorLogin and sent to the device again before each shift open or
        /// close and each fiscal receipt; null before the first login.
        /// </summary>
        private string _operatorName;
        private string _operatorInn;
        /// <summary>
        /// A value within 0.001 of zero turns off both cash-limit checks, so zero means no limit.
        /// </summary>
        private double _cashLimit;
        /// <summary>
        /// Cached drawer total changed only by UpdateCashAmount; the limit checks compare against
        /// this cache, not a fresh device reading.
        /// </summary>
        private double _cashAmount;
        private bool _shiftIsOpened;
        /// <summary>
        /// Taken from the device at start-up or from local time on OpenShift, and cleared on close;
        /// CheckServiceUptime measures shift age from it.
        /// </summary>
        private DateTime? _shiftOpeningTime;
        /// <summary>
        /// Sales, returns and corrections refuse to run once the shift has been open for this long.
        /// </summary>
        private readonly TimeSpan _maxUpTime = TimeSpan.FromHours(24);
        /// <summary>
        /// Last encashment flag sent to the device; null means none has been sent yet, so the first
        /// CloseShift always sends it.
        /// </summary>
        private bool? _performEncashmentParameter;

        public ReceiptPrintingServiceStatus ServiceStatus { get; private set; }

        public event EventHandler<ServiceErrorEventArgs> ReceiptServiceError;

        public ReceiptPrintingService(IReceiptPrinter receiptPrinter, ILogger logger)
        {
            _receiptPrinter = receiptPrinter ?? throw new ArgumentNullException("receiptPrinter");
            _logger = logger;
            // Device errors go out to ReceiptServiceError subscribers with this service as sender.
            _receiptPrinter.Error += OnReceiptPrinterError;
        }

        private void OnReceiptPrinterError(object sender, ServiceErrorEventArgs e)
        {
            OnServiceError(e);
        }

        /// <summary>
        /// Public, so callers can raise their own errors through the same event; nothing happens
        /// when there are no subscribers.
        /// </summary>
        public void OnServiceError(ServiceErrorEventArgs e)
        {
            ReceiptServiceError?.Invoke(this, e);
        }

        public void StartService()
        {
            // A disabled or already running service returns early, so a second call does not
            // re-initialize the device; a Corrupted service tries again.
            if (ServiceStatus == ReceiptPrintingServiceStatus.Disabled || ServiceStatus == ReceiptPrintingServiceStatus.Running) return;

            try
            {
                _receiptPrinter.Initialize();
                // Adopts a shift that is already open on the device and keeps the device's opening
                // time, so the 24-hour limit counts from the real start.
                ShiftStateInfo shiftState = _receiptPrinter.GetShiftState();
                if (shiftState.IsOpen)
                {
                    _shiftIsOpened = true;
                    _shiftOpeningTime = shiftState.OpeningTime;
                }
                UpdateCashAmount();
                ServiceStatus = ReceiptPrintingServiceStatus.Running;
            }
            catch (Exception e)
            {
                // The status is set before the rethrow, so callers see Corrupted even though the
                // exception escapes.
                ServiceStatus = ReceiptPrintingServiceStatus.Corrupted;
                OnException("Не удалось запустить сервис печати", e);
                throw;
            }
        }

        /// <summary>
        /// Reads only the cached fields and does not query the device, so CashAmount is as of the
        /// last update.
        /// </summary>
        public OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            _receiptPrinter.CheckDriverIsInitialize();

            return new OperatorSessionInfoModel
            {
                ShiftIsOpened = _shiftIsOpened,
                CashAmount = _cashAmount,
                CashLimit = _cashLimit,
                ShiftOpeningTime = _shiftOpeningTime
            };
        }

        /// <summary>
        /// Credentials and limit are stored before the device call, so they stay stored even if the
        /// device login throws.
        /// </summary>
        public void OperatorLogin(OperatorLoginModel model)
        {
            _receiptPrinter.CheckDriverIsInitialize();

            try
            {
                _operatorName = model.OperatorName;
                _operatorInn = model.OperatorInn;
                _cashLimit = model.CashLimit;

                _receiptPrinter.OperatorLogin(_operatorName, _operatorInn);
            }
            catch (Exception e)
            {
                OnException("Не удалось выполнить логин в ККТ", e);
                throw;
            }
        }

        public void OpenShift()
        {
            _receiptPrinter.CheckDriverIsInitialize();

            // A shift that is already open returns without touching the device and without
            // checking the document.
            if (_shiftIsOpened)
            {
                return;
            }
            try
            {
                _receiptPrinter.OperatorLogin(_operatorName, _operatorInn);
                // The shift is marked open only after the device has opened it.
                _receiptPrinter.OpenShift();
                _shiftOpeningTime = DateTime.Now;
                _shiftIsOpened = true;
            }
            catch (Exception e)
            {
                OnException("Не удалось открыть смену в ККТ", e);
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        public void CloseShift(CloseShiftModel model)
        {
            _receiptPrinter.CheckDriverIsInitialize();

            if (!_shiftIsOpened)
            {
                return;
            }
            try
            {
                _receiptPrinter.OperatorLogin(_operatorName, _operatorInn);

                // Sends the encashment flag only when it differs from the last one sent; for
                // example, two closes with true send it once, and a later false sends it again.
                if (!_performEncashmentParameter.HasValue || _performEncashmentParameter.Value != model.PerformEncashment)
                {
                    _receiptPrinter.SetEncashmentParameter(model.PerformEncashment);
                    _performEncashmentParameter = model.PerformEncashment;
                }

                _receiptPrinter.CloseShift();
                _shiftOpeningTime = null;
                _shiftIsOpened = false;
                // Clearing the flags before this call means a failed drawer read still leaves the
                // shift marked closed.
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnException("Не удалось закрыть смену в ККТ", e);
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// Prints up to three documents in order: an optional event header, a fiscal sale receipt
        /// when something is paid, then optional ticket stubs. If one fails, the later ones are not
        /// printed and the earlier ones stay on paper.
        /// </summary>
        public void PrintSellReceipt(OrderReceiptModel model)
        {
            CheckState(true);

            if (model.PaymentType == PaymentType.Cash)
            {
                // The check uses price minus discount summed over tickets, not PaymentSum; for
                // tickets 500−50 and 300−0 it adds 750 to the cached drawer total before comparing
                // with the limit.
                CheckInputCashLimit(model.TicketsInOrder.Sum(t => t.Price - t.Discount));
            }

            if (_printingParameters.PrintEventHeader)
            {
                PrintEventHeader(model);
            }

            // A zero-sum order, such as all-free tickets, registers no fiscal receipt but can
            // still print the header and stubs.
            if (model.PaymentSum > 0)
            {
                PrintOrderReceipt(model, false);
            }

            if (_printingParameters.PrintTickets)
            {
                PrintOrderInReceipt(model);
            }
        }

        private void PrintEventHeader(OrderReceiptModel order)
        {
            _receiptPrinter.CheckDriverIsInitialize();

            try
            {
                _receiptPrinter.BeginNonFiscalDocument();
                _receiptPrinter.FeedDocument(1);

                _receiptPrinter.PrintText("Событие: " + order.EventTitle, PrintAlignment.Center);
                _receiptPrinter.PrintText("Дата: " + order.EventDate, PrintAlignment.Center);

                _receiptPrinter.FeedDocument(1);
                _receiptPrinter.EndNonFiscalDocument();
            }
            catch (Exception e)
            {
                OnException("Не удалось напечатать заголовок чека", e);
                throw;
            }
        }

        /// <summary>
        /// Prints one stub per ticket inside a single non-fiscal document, and each stub ends with
        /// a cutting line.
        /// </summary>
        private void PrintOrderInReceipt(OrderReceiptModel order)
        {
            _receiptPrinter.CheckDriverIsInitialize();

            try
            {
                _receiptPrinter.BeginNonFiscalDocument();
                _receiptPrinter.BeginOrderInReceiptPart();

                foreach (TicketReceiptModel ticket in order.TicketsInOrder)
                {
                    if (_printingParameters.PrintBarcodeOnTicket)
                    {
                        // PrintBarcodeOnTicket controls both this barcode at the top of the stub
                        // and the QR code near the bottom.
                        _receiptPrinter.PrintBarcodeImage(ticket.BarcodeKey);
                        _receiptPrinter.FeedDocument(1);
                    }

                    PrintWithCaption("Событие:", order.EventTitle);
                    _receiptPrinter.FeedDocument(1);

                    PrintWithCaption("Дата:", order.EventDate);
                    _receiptPrinter.FeedDocument(1);

                    // The tariff line appears only for tickets whose tariff differs from the
                    // event's default tariff.
                    if (ticket.TariffId != order.EventDefaultTariffId)
                    {
                        PrintWithCaption("Тариф:", ticket.Tariff);
                        _receiptPrinter.FeedDocument(1);
                    }

                    if (_printingParameters.PrintTicketPrice)
                    {
                        PrintText(GetTicketPrice(ticket));
                        _receiptPrinter.FeedDocument(1);
                    }

                    PrintText(ticket.ZoneName);
                    PrintText(ticket.TicketType);

                    // Empty parts collapse: a null row with seat 12 gives " место 12", which still
                    // prints, while both empty gives " ", which PrintText skips.
                    string rowAndSeatText = GetTextWithCaption("ряд", ticket.RowNumber) + " " + GetTextWithCaption("место", ticket.SeatNumber);
                    PrintText(rowAndSeatText);
                    _receiptPrinter.FeedDocument(1);

                    if (order.IsPurchasedByPushkinCard)
                    {
                        PrintText("В рамках программы \"ПУШКИНСКАЯ КАРТА\"");
                        _receiptPrinter.FeedDocument(1);
                    }

                    if (_printingParameters.PrintBarcodeOnTicket)
                    {
                        _receiptPrinter.PrintQrCodeImage(ticket.QrCodeKey, _printingParameters.QrCodeScale);
                        _receiptPrinter.FeedDocument(1);
                    }

                    if (_printingParameters.PrintPictureOnTicket)
                    {
                        // A picture failure is only logged: the stub still gets its cutting line
                        // and no error event is raised.
                        try
                        {
                            _receiptPrinter.PrintInternalPicture();
                            _receiptPrinter.FeedDocument(1);
                        }
                        catch (Exception e)
                        {
                            WriteLog("Failed to print image", e);
                        }
                    }

                    _receiptPrinter.PrintCuttingLine();
                }

                _receiptPrinter.EndOrderInReceiptPart();
                _receiptPrinter.EndNonFiscalDocument();
            }
            catch (Exception e)
            {
                OnException("Не удалось напечатать билеты", e);
                // Ends the non-fiscal document left open, so later receipts can start.
                _receiptPrinter.EndNonFiscalDocument();
                throw;
            }
        }

        /// <summary>
        /// Shared by sale and return. It checks the state again, sends the login, registers the
        /// receipt with the configured item type, and then refreshes the drawer total.
        /// </summary>
        private void PrintOrderReceipt(OrderReceiptModel order, bool isReturnReceipt)
        {
            CheckState(true);

            try
            {
                _receiptPrinter.OperatorLogin(_operatorName, _operatorInn);

                if (isReturnReceipt)
                {
                    _receiptPrinter.PrintReturnReceipt(order, _printingParameters.ReceiptItemType);
                }
                else
                {
                    _receiptPrinter.PrintSellReceipt(order, _printingParameters.ReceiptItemType);
                }
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnException("Не удалось зарегистрировать чек в ККТ", e);
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// Refuses zero or negative sums, and for cash payments checks that the cached drawer can
        /// cover the refund.
        /// </summary>
        public void PrintReturnReceipt(OrderReceiptModel model)
        {
            CheckState(true);

            if (model.PaymentSum <= 0)
            {
                OnError("Нельзя возвращать чеки с нулевой стоимостью");
                throw new Exception("Can`t print return receipt with 0 price");
            }

            if (model.PaymentType == PaymentType.Cash)
            {
                // Example: with a limit set, a drawer of 400 and tickets summing to 500 fails
                // because 400 − 500 < 0; with no limit the check is skipped.
                CheckOutcomeCashLimit(model.TicketsInOrder.Sum(t => t.Price - t.Discount));
            }

            PrintOrderReceipt(model, true);
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            CheckState(true);

            // Here a correction skips the login, the cash checks and the drawer refresh, and a
            // failure is neither logged nor raised as an event.
            _receiptPrinter.PrintSellCorrectionReceipt(model);
        }

        /// <summary>
        /// Reprints the device's last receipt between an optional header and optional stubs; the
        /// shift must be open, but its age is not checked.
        /// </summary>
        public void PrintLastReceipt(OrderReceiptModel model)
        {
            CheckState(false);

            try
            {
                if (_printingParameters.PrintEventHeader)
                {
                    PrintEventHeader(model);
                }

                _receiptPrinter.PrintLastReceipt();

                if (_printingParameters.PrintTickets)
                {
                    PrintOrderInReceipt(model);
                }
            }
            catch (Exception e)
            {
                OnException("Не удалось распечатать последний чек", e);
                throw;
            }
        }

        /// <summary>
        /// Needs only an initialized driver, not an open shift; the terminal text becomes its own
        /// non-fiscal document.
        /// </summary>
        public void PrintPaymentTerminalReceipt(string text)
        {
            _receiptPrinter.CheckDriverIsInitialize();

            try
            {
                _receiptPrinter.BeginNonFiscalDocument();
                _receiptPrinter.PrintPaymentTerminalReceipt(text);
                _receiptPrinter.PrintCuttingLine();
                _receiptPrinter.EndNonFiscalDocument();
            }
            catch (Exception e)
            {
                OnException("Не удалось напечатать банковский чек", e);
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// Needs an open shift but ignores the 24-hour limit.
        /// </summary>
        public void PrintXReport()
        {
            CheckState(false);
            try
            {
                _receiptPrinter.PrintXReport();
            }
            catch (Exception e)
            {
                OnException("Не удалось распечатать X-отчет", e);
                throw;
            }
        }

        /// <summary>
        /// Checks the limit against the cache before the device call; with limit 10000 and drawer
        /// 9000, a deposit of 1500 fails because 10500 &gt; 10000.
        /// </summary>
        public void SetCashIncome(double sum)
        {
            CheckState(false);
            CheckInputCashLimit(sum);

            try
            {
                _receiptPrinter.SetCashIncome(sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnException("Не зарегистрировать внесение наличных", e);
                throw;
            }
        }

        /// <summary>
        /// Checks the cached drawer before the device call; withdrawing 300 from 200 fails, but
        /// only when a cash limit is set.
        /// </summary>
        public void SetCashOutcome(double sum)
        {
            CheckState(false);
            CheckOutcomeCashLimit(sum);

            try
            {
                _receiptPrinter.SetCashOutcome(sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnException("Не удалось зарегистрировать снятие наличных", e);
                throw;
            }
        }

        public void SetUpReceiptPrintingParameters(PrintingParameters printingParameters)
        {
            _printingParameters = printingParameters ?? throw new ArgumentNullException("printingParameters");
        }


        #region private

        /// <summary>
        /// Only raises an error event when the device reports an open document; it never throws, so
        /// the callers' finally blocks do not hide the original exception.
        /// </summary>
        private void CheckDocumentClosed()
        {
            if (!_receiptPrinter.CheckDocumentClosed())
            {
                OnError("Документ не закрылся. Устраните неполадку.");
            }
        }

        private void UpdateCashAmount()
        {
            _cashAmount = _receiptPrinter.GetCashSumInCashDrawer();
        }

        private void CheckShiftIsOpen()
        {
            if (!_shiftIsOpened)
            {
                OnError("Смена не открыта");
                throw new Exception("Shift is closed");
            }
        }

        /// <summary>
        /// Example: a shift opened yesterday at 09:00 fails today at exactly 09:00, because the
        /// difference equals 24 hours and the check uses &gt;=.
        /// </summary>
        private void CheckServiceUptime()
        {
            if (!_shiftOpeningTime.HasValue)
            {
                OnError("Не задано время открытия смены");
                throw new Exception("Shift opening time is not specified");
            }

            if (DateTime.Now - _shiftOpeningTime.Value >= _maxUpTime)
            {
                OnError("Смена открыта более 24-х часов назад");
                throw new Exception("Shift is opened more than 24 hours ago");
            }
        }

        private void CheckInputCashLimit(double inputCashSum)
        {
            //Если _cashLimit равен нулю, то проверка не требуется, разрешены любые суммы
            const double epsilon = 0.001;
            if (Math.Abs(_cashLimit) < epsilon)
            {
                return;
            }
            // A total exactly equal to the limit passes; only exceeding it fails.
            if (_cashAmount + inputCashSum > _cashLimit)
            {
                OnError("Сумма превышает максимальный лимит наличных в кассе");
                throw new Exception("Cash sum is more than cash limit");
            }
        }

        private void CheckOutcomeCashLimit(double outcomeCashSum)
        {
            //Если _cashLimit равен нулю, то проверка не требуется, разрешены любые суммы
            const double epsilon = 0.001;
            if (Math.Abs(_cashLimit) < epsilon)
            {
                return;
            }
            if (_cashAmount - outcomeCashSum < 0)
            {
                OnError("Сумма превышает количество наличных в кассе");
                throw new Exception("Cash sum is more than cash in cashdrawer");
            }
        }

        private static string GetTicketPrice(TicketReceiptModel ticketReceiptModel)
        {
            // Uses default double formatting under the current culture; 500 − 50 gives "Цена: 450
            // руб.".
            double sum = ticketReceiptModel.Price - ticketReceiptModel.Discount;
            return $"Цена: {sum} руб.";
        }

        /// <summary>
        /// Skips null, empty or whitespace text, so an optional field adds no line, though the
        /// caller's feed still runs.
        /// </summary>
        private void PrintText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            _receiptPrinter.PrintText(text, PrintAlignment.Center);
        }

        private void PrintWithCaption(string caption, string text)
        {
            PrintText(GetTextWithCaption(caption, text));
        }

        private static string GetTextWithCaption(string caption, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return caption + " " + text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks in order: driver, open shift, then optionally shift age; the first failure
        /// throws.
        /// </summary>
        private void CheckState(bool checkUpTime)
        {
            _receiptPrinter.CheckDriverIsInitialize();
            CheckShiftIsOpen();
            if (checkUpTime)
            {
                CheckServiceUptime();
            }
        }

        private void OnError(string message)
        {
            OnServiceError(new ServiceErrorEventArgs(message));
        }

        /// <summary>
        /// Logs and raises the event but does not throw; each caller rethrows the original
        /// exception.
        /// </summary>
        private void OnException(string message, Exception ex)
        {
            WriteLog(message, ex);
            OnError(message);
        }

        private void WriteLog(string message, Exception ex)
        {
            // Tags the entry as a warning plus a vendor-specific error tag taken from the printer.
            _logger.Write(new
            {
                Представление = message,
                Исключение = LoggerHelper.UnwindEx(ex),
                Трассировка = ex.StackTrace
            }, new[] { "warning", _receiptPrinter.VendorName + "-error" });
        }

        #endregion
    }

#pragma warning restore 1591
}
