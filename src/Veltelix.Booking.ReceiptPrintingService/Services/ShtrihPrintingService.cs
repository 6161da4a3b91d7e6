/*
 * Drives a fiscal register through ShtrihDriver on a serial port at 115200 baud. It turns booking
 * orders into sell, return and correction receipts, printed ticket stubs, X reports and cash
 * movements. The constructor creates the driver; StartService opens it, checks the device, reads
 * whether a shift is already open and the drawer cash, and marks the service Running. Most
 * operations first require a driver and, for most printing and cash calls, a shift this instance
 * believes open; they then call the driver and, where cash may change, refresh the cached drawer
 * total. Failures raise ReceiptServiceError with a user-facing message, log a warning and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;
using Veltelix.ShtrihDriverAdapter;
using Veltelix.ShtrihDriverAdapter.Enums;
using Veltelix.ShtrihDriverAdapter.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Services
{
    public class ShtrihPrintingService : IReceiptPrintingService, IDisposable
    {
        /// <summary>
        /// Printed on its own line between ticket stubs, with a blank line fed before and after it.
        /// </summary>
        private const string CuttingLine = "----8<----";

        private readonly string _comPort;
        private readonly ILogger _logger;

        /// <summary>
        /// Stays null when construction of the driver fails; StartService then tries to create it
        /// again, and CheckDriverIsInitialize rejects calls until that succeeds.
        /// </summary>
        private ShtrihDriver _shtrihMDriver;

        /// <summary>
        /// Local view of the register's shift, set at startup from the device and afterwards only
        /// by OpenShift and CloseShift.
        /// </summary>
        private bool _shiftIsOpened;
        /// <summary>
        /// Last encashment setting sent to the device; null means nothing has been sent yet, so the
        /// first CloseShift always sends it.
        /// </summary>
        private bool? _performEncashmentParameter;

        /// <summary>
        /// Cached drawer total, refreshed from the device at startup and after closing a shift,
        /// sell, return, cash income and cash outcome; the cash limit checks read this cache.
        /// </summary>
        private decimal _cashAmount;
        /// <summary>
        /// Comes from OperatorLogin; it stays 0 until then, and a value near 0 turns off the income
        /// limit check.
        /// </summary>
        private double _cashLimit;

        private PrintingParameters _printingParameters;

        public ReceiptPrintingServiceStatus ServiceStatus { get; private set; }

        public event EventHandler<ServiceErrorEventArgs> ReceiptServiceError;

        public ShtrihPrintingService(string comPort, ILogger logger)
        {
            _logger = logger;
            _comPort = comPort;
            try
            {
                // Set before creating the driver so that a successful construction leaves the
                // service Enabled, ready for StartService.
                ServiceStatus = ReceiptPrintingServiceStatus.Enabled;
                _shtrihMDriver = new ShtrihDriver(comPort, SettingsBaudRate.BaudRate115200);
            }
            catch (Exception e)
            {
                // On failure the service is marked Corrupted but the constructor does not throw,
                // so the object still exists and StartService can retry.
                ServiceStatus = ReceiptPrintingServiceStatus.Corrupted;
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось инициализировать драйвер ККТ ШтрихМ: " + e.Message });
                _logger.Write(new { Message = "Can't initialize ShtrihM driver", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrihm-error" });
            }
        }

        public void SetUpReceiptPrintingParameters(PrintingParameters printingParameters)
        {
            _printingParameters = printingParameters;
        }

        public void StartService()
        {
            // Disabled and Running are skipped, so a second start is a no-op; Enabled and
            // Corrupted both go on, which lets a failed start be retried.
            if (ServiceStatus == ReceiptPrintingServiceStatus.Disabled || ServiceStatus == ReceiptPrintingServiceStatus.Running) return;
            try
            {
                // Reuses the driver made by the constructor, or creates it now if that failed
                // earlier.
                var driver = _shtrihMDriver ?? (_shtrihMDriver = new ShtrihDriver(_comPort, SettingsBaudRate.BaudRate115200));
                driver.Open();
                ServiceStartupCheckers();
                // Runs only after the device check passes, so the shift state and cash are read
                // from a device that answered.
                InitializeStartupParameters();
                // Running is set last, only after every startup step succeeded; any exception
                // leaves the status Corrupted.
                ServiceStatus = ReceiptPrintingServiceStatus.Running;
            }
            catch (Exception e)
            {
                ServiceStatus = ReceiptPrintingServiceStatus.Corrupted;
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось запустить сервис печати ШТРИХ-М: " + e.Message });
                _logger.Write(new { Message = "Can't start shtrih printing service", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        private void InitializeStartupParameters()
        {
            var shiftState = _shtrihMDriver.GetShiftState();
            // Only a true report changes the flag; a closed shift on the device leaves the current
            // value as it was.
            if (shiftState.ShiftIsOpened) _shiftIsOpened = true;
            UpdateCashAmount();
        }

        private void UpdateCashAmount()
        {
            _cashAmount = _shtrihMDriver.GetCashSumInCashDrawer();
        }

        public OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            CheckDriverIsInitialize();
            // The cash amount is the cached value, not a fresh device read, and the opening time
            // is always null here.
            return new OperatorSessionInfoModel {ShiftIsOpened = _shiftIsOpened, CashAmount = (double) _cashAmount, CashLimit = _cashLimit, ShiftOpeningTime = null};
        }

        public void OperatorLogin(OperatorLoginModel model)
        {
            CheckDriverIsInitialize();
            // Stores the limit used later by CheckInputCashLimit; the login itself sends nothing
            // to the device.
            _cashLimit = model.CashLimit;
        }

        public void OpenShift()
        {
            CheckDriverIsInitialize();
            // Returns without touching the device, and without the document check in finally, when
            // this instance already believes a shift is open.
            if (_shiftIsOpened)
            {
                return;
            }
            try
            {
                _shtrihMDriver.OpenShift();
                _shiftIsOpened = true;
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось открыть смену в ККТ ШТРИХ-М: " + e.Message });
                _logger.Write(new { Message = "Can't open shift", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
            finally
            {
                // Runs after both success and failure; an unclosed document only raises the error
                // event and does not throw, so an exception from the open still propagates
                // unchanged.
                CheckDocumentClosed();
            }
        }

        public void CloseShift(CloseShiftModel model)
        {
            CheckDriverIsInitialize();
            try
            {   
                var shiftState = _shtrihMDriver.GetShiftState();
                // Only these two device state codes allow closing; for any other state the error
                // event is raised with the device's description, nothing is thrown, and the shift
                // flag is left unchanged.
                if (shiftState.ShiftStateCode == 2 || shiftState.ShiftStateCode == 3)
                {
                    // The setting is sent only when it differs from the last value sent, or none
                    // was sent, avoiding a redundant device call on every close.
                    if (_performEncashmentParameter == null || _performEncashmentParameter != model.PerformEncashment)
                    {
                        _shtrihMDriver.SetEncashmentParameter(model.PerformEncashment);
                        _performEncashmentParameter = model.PerformEncashment;
                    }
                    _shtrihMDriver.CloseShift();
                    _shiftIsOpened = false;
                    UpdateCashAmount();
                }
                else
                {
                    OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось закрыть смену в ККТ ШТРИХ-М: " + shiftState.ShiftStateCodeDescription});
                }
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось закрыть смену в ККТ ШТРИХ-М: " + e.Message });
                _logger.Write(new { Message = "Can't close shift", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        public void PrintSellReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            try
            {
                // With a zero or negative sum no fiscal receipt is printed, but the ticket stubs
                // below are still printed.
                if (model.PaymentSum > 0)
                {
                    // Computed once outside the projection, so every ticket line gets the same
                    // type; this reads the printing parameters, which must already be set.
                    var itemType = GetReceiptItemType();
                    var receipt = new Receipt()
                    {
                        TypeClose = model.PaymentType == PaymentType.Cash ? TypeClose.Cash : TypeClose.Card,
                        Tickets = model.TicketsInOrder.Select(t => new Ticket()
                        {
                            Price = (decimal)t.Price,
                            Discount = (decimal)t.Discount,
                            Title = GetTicketInfo(t, model),
                            INN = t.Inn,
                            AgentType = (int)t.AgentType,
                            ItemType = itemType
                        }).ToList()
                    };
                    _shtrihMDriver.PrintSellReceipt(receipt);
                }
                // Ticket stubs print after the fiscal receipt, so a failure here comes after the
                // sale was already sent to the device.
                PrintOrderInReceipt(model);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось напечатать билеты: " + e.Message });
                _logger.Write(new { Message = "Can't print return receipt", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
           // Unlike the other printing calls, this one runs without the driver or shift checks and
           // without the error event and logging.
           var info = new CorrectionInfo()
            {
                CorrectionBasis = model.CorrectionBasis,
                CorrectionDate = model.CorrectionDocumentDate,
                CorrectionType = model.CorrectionType,
                DocumentNumber = model.CorrectionDocumentNumber,
                Price = (decimal)model.ReceiptToCorrect.PaymentSum,
                TypeClose = model.ReceiptToCorrect.PaymentType
            };
            _shtrihMDriver.PrintSellCorrectionReceipt(info);
        }
        public void PrintReturnReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            // A zero or negative sum is rejected before anything is sent to the device, raising
            // the error event and then throwing.
            if (model.PaymentSum <= 0)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Нельзя возвращать чеки с нулевой стоимостью"});
                throw new Exception("Can`t print return receipt with 0 price");
            }
            // Built outside the try, so an exception while projecting the tickets propagates
            // without the event or the log entry; ticket lines carry only price, discount and
            // title.
            var receipt = new Receipt()
            {
                TypeClose = model.PaymentType == PaymentType.Cash ? TypeClose.Cash : TypeClose.Card,
                Tickets = model.TicketsInOrder.Select(t => new Ticket()
                {
                    Price = (decimal)t.Price,
                    Discount = (decimal)t.Discount,
                    Title = GetTicketInfo(t, model),
                }).ToList()
            };
            try
            {
                _shtrihMDriver.PrintReturnSellReceipt(receipt);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось произвести возврат: " + e.Message });
                _logger.Write(new { Message = "Can't print return receipt", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        private void PrintOrderInReceipt(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();
            try
            {
                // A leading cutting line separates the first stub from whatever was printed
                // before; with an empty ticket list only this line is printed.
                PrintCuttingLine();
                foreach (var ticket in order.TicketsInOrder)
                {
                    // The same event title and date are printed at the top of each ticket's stub.
                    var orderInfo = new OrderInfo()
                    {
                        Title = "Событие: " + order.EventTitle,
                        Date = "Дата: " + order.EventDate,
                    };

                    _shtrihMDriver.PrintOrderInfo(orderInfo);
                    _shtrihMDriver.FeedDocument(1);

                    // The tariff line is printed only when a ticket's tariff differs from the
                    // event default.
                    if (ticket.TariffId != order.EventDefaultTariffId)
                    {
                        _shtrihMDriver.PrintText(GetTariff(ticket));
                        _shtrihMDriver.FeedDocument(1);
                    }

                    // Dereferences the printing parameters set by SetUpReceiptPrintingParameters;
                    // if they were never set, the resulting exception is caught below, reported
                    // and rethrown.
                    if (_printingParameters.PrintTicketPrice)
                    {
                        _shtrihMDriver.PrintText(GetTicketPrice(ticket));
                        _shtrihMDriver.FeedDocument(1);
                    }

                    _shtrihMDriver.PrintText(GetNonFiscalTicketInfo(ticket));
                    _shtrihMDriver.FeedDocument(1);
                
                    if (_printingParameters.PrintBarcodeOnTicket)
                    {
                        // The QR code uses the configured scale, while the linear barcode below
                        // gets only its value, so it uses whatever defaults PrintBarcodeParameters
                        // has.
                        _shtrihMDriver.PrintQR(new PrintBarcodeParameters()
                        {
                            Value = ticket.QrCodeKey,
                            Scale = _printingParameters.QrCodeScale
                        });
                        _shtrihMDriver.FeedDocument(1);
                        _shtrihMDriver.PrintBarcode(new PrintBarcodeParameters()
                        {
                            Value = ticket.BarcodeKey
                        });
                    }
                    PrintCuttingLine();
                }

            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось напечатать билеты: " + e.Message });
                _logger.Write(new { Message = "Can't print order receipt", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        private string AddPreview(string preview, string str)
        {
            // A blank or null value removes both the prefix and the value; otherwise a trailing
            // space is added, e.g. prefix "ряд " with row "5" gives "ряд 5 " and a blank row gives
            // "".
            return !string.IsNullOrWhiteSpace(str) ? preview + str + " " : "";
        }

        private string GetTariff(TicketReceiptModel ticket)
        {
            return AddPreview("Тариф: ", ticket.Tariff);
        }

        /// <summary>
        /// Used as the fiscal line title; unlike GetNonFiscalTicketInfo it adds the event title and
        /// puts a space before the ticket type.
        /// </summary>
        private string GetTicketInfo(TicketReceiptModel ticket, OrderReceiptModel order)
        {
            return "" + AddPreview("", ticket.ZoneName) +
                   AddPreview(" ", ticket.TicketType) + AddPreview("ряд ", ticket.RowNumber) + AddPreview("место ", ticket.SeatNumber) +
                   AddPreview(" ", order.EventTitle);
        }

        private string GetNonFiscalTicketInfo(TicketReceiptModel ticket)
        {
            return "" + AddPreview("", ticket.ZoneName) + AddPreview("", ticket.TicketType) + AddPreview("ряд ", ticket.RowNumber) + AddPreview("место ", ticket.SeatNumber);
        }

        public void PrintXReport()
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            try
            {
                _shtrihMDriver.PrintXReport();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось распечатать X-отчет: " + e.Message });
                _logger.Write(new { Message = "Can't print X report", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        /// <summary>
        /// Order matters: the limit check uses the cached cash total, so an over-limit income is
        /// rejected before the device is called.
        /// </summary>
        public void SetCashIncome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckInputCashLimit(sum);
            try
            {
                _shtrihMDriver.CashIncome((decimal)sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не зарегистрировать внесение наличных: " + e.Message });
                _logger.Write(new { Message = "Can't set cash income", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        public void SetCashOutcome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckOutcomeCashLimit(sum);
            try
            {
                _shtrihMDriver.CashOutcome((decimal)sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не зарегистрировать снятие наличных: " + e.Message });
                _logger.Write(new { Message = "Can't set cash outcome", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                _shtrihMDriver?.Close();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось отключить драйвер ККТ ШТРИХ-М: " + e.Message });
                _logger.Write(new { Message = "Can't close shtrih driver", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }
        public void PrintLastReceipt(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            try
            {
                _shtrihMDriver.PrintLastReceipt();
                PrintOrderInReceipt(order);
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Не удалось распечатать последний документ: " + e.Message });
                _logger.Write(new { Message = "Can't print last document", Exception = LoggerHelper.UnwindEx(e), StackTrace = e.StackTrace }, new List<string>() { "warning", "shtrih-error" });
                throw;
            }
        }
        public void OnServiceError(ServiceErrorEventArgs e)
        {
            ReceiptServiceError?.Invoke(this, e);
        }

        private void ServiceStartupCheckers()
        {
            _shtrihMDriver.CheckDevice();
        }

        private void CheckDriverIsInitialize()
        {
            if (_shtrihMDriver == null)
            {
                OnServiceError(new ServiceErrorEventArgs() {Message = "Драйвер ШТРИХ-М не проинициализирован" });
                throw new Exception("shtrih driver is not initialized");
            }
        }

        private void CheckShiftIsOpen()
        {
            if (!_shiftIsOpened)
            {
                OnServiceError(new ServiceErrorEventArgs { Message = "Смена не открыта" });
                throw new Exception("Shift is closed");
            }
        }

        /// <summary>
        /// A limit within 0.001 of zero means no limit, which is the state before OperatorLogin
        /// sets one.
        /// </summary>
        private void CheckInputCashLimit(double inputCashSum)
        {
            if (Math.Abs(_cashLimit) < 0.001)
            {
                return;
            }
            // Example: 900 in the drawer, a limit of 1000 and an income of 150 give 1050, which is
            // over 1000, so it is rejected; an income of 100 reaches exactly 1000 and passes.
            if ((double)_cashAmount + inputCashSum > _cashLimit)
            {
                OnServiceError(new ServiceErrorEventArgs { Message = "Сумма превышает максимальный лимит наличных в кассе" });
                throw new Exception("Cash sum is more than cash limit");
            }
        }

        private void CheckOutcomeCashLimit(double outcomeCashSum)
        {
            // Taking out exactly the whole drawer is allowed: 300 in cash minus 300 gives 0, which
            // passes, while 301 is rejected.
            if ((double)_cashAmount - outcomeCashSum < 0)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Сумма превышает количество наличных в кассе" });
                throw new Exception("Cash sum is more than cash in cashdrawer");
            }
        }

        private void CheckDocumentClosed()
        {
            // Only reports through the error event and never throws, so callers continue normally.
            var documentClosed = _shtrihMDriver.CheckDocumentClosed();
            if (!documentClosed)
            {
                OnServiceError(new ServiceErrorEventArgs() { Message = "Документ не закрылся. Устраните неполадку" });
            }
        }

        private ItemType GetReceiptItemType()
        {
            // Only "Service" picks the service type; "Product", any other string and null all fall
            // to Product.
            switch (_printingParameters.ReceiptItemType)
            {
                case "Service":
                    return ItemType.Service;
                case "Product":
                    return ItemType.Product;
                default:
                    return ItemType.Product;
            }
        }

        private string GetTicketPrice(TicketReceiptModel ticketReceiptModel)
        {
            // Example: a price of 500 with a discount of 50 prints 450, formatted with the current
            // culture's default number format.
            var price = ticketReceiptModel.Price - ticketReceiptModel.Discount;
            return string.Format("Цена: {0} руб.", price);
        }

        private void PrintCuttingLine()
        {
            _shtrihMDriver.FeedDocument(1);
            _shtrihMDriver.PrintText(CuttingLine);
            _shtrihMDriver.FeedDocument(1);
        }
    }
}
