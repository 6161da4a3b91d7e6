/*
 * Drives an ATOL fiscal cash register through the driver adapter for a booking desk: it configures
 * and opens the device, keeps shift and cash-drawer state in memory, registers sell and return
 * receipts and prints ticket slips. The constructor reads app settings and may create the driver.
 * StartService must then succeed before other calls, because it runs the device health checks and
 * loads shift state, cash sum and print options. Public operations first run guard checks that
 * raise the AtolError event and throw, then call the driver. Driver failures are reported through
 * AtolError and the logger and then rethrown. The in-memory shift flag, opening time and cash
 * amount change only after the matching driver call returns.
 */
using Veltelix.AtolDriverAdapter;
using Veltelix.AtolDriverAdapter.Enum;
using Veltelix.AtolDriverAdapter.Model;
using Veltelix.Booking.AtolPrintingService.Models;
using Veltelix.Logger;
using System;
using System.Configuration;
using System.Linq;

namespace Veltelix.Booking.AtolPrintingService
{
    /// <summary>
    /// Lifecycle of the service: Enabled means switched on in settings but not yet started,
    /// Disabled makes StartService do nothing, Corrupted follows a failed driver creation or start,
    /// and Running follows a successful StartService.
    /// </summary>
    public enum AtolPrintingServiceStatus
    {
        Enabled = 0,
        Disabled = 1,
        Corrupted = 2,
        Running = 3
    }

    /// <summary>
    /// Wraps one driver instance and the shift and cash state kept alongside it; whoever creates it
    /// should Dispose it to close the device connection.
    /// </summary>
    public class AtolPrintingService : IDisposable
    {
        private readonly string _driverPath;
        private readonly string _comPort;

        /// <summary>
        /// Longest time a shift may stay open before CheckServiceUptime blocks receipts.
        /// </summary>
        private readonly TimeSpan _maxUptime = TimeSpan.FromHours(24);

        private readonly ILogger _logger;

        public AtolPrintingServiceStatus ServiceStatus { get; private set; }

        private AtolDriver _atolDriver;

        private DateTime? _shiftOpeningTime;
        /// <summary>
        /// Upper bound on cash in the drawer, set by OperatorLogin; a value near zero turns the
        /// limit off in CheckInputCashLimit.
        /// </summary>
        private double _cashLimit;
        /// <summary>
        /// Cash believed to be in the drawer: loaded from the device at start, then changed by cash
        /// receipts, deposits, withdrawals and encashment.
        /// </summary>
        private double _cashAmount;

        private bool _shiftIsOpened;

        private bool _printBarcodeOnTicket;
        private bool _printPictureOnTicket;

        /// <summary>
        /// Last encashment setting sent to the device; it is null until the first CloseShift, so
        /// the setting is sent at least once and after that only when it changes.
        /// </summary>
        private bool? _performEncashmentParameter;

        /// <summary>
        /// Index of a picture stored on the device, read from settings only when picture printing
        /// is on.
        /// </summary>
        private int _pictureNumber;

        public event EventHandler<AtolErrorEventArgs> AtolError;

        public event EventHandler<OperatorSessionInfoModel> SessionInfoChanged;

        public AtolPrintingService(ILogger logger)
        {
            _logger = logger;

            _driverPath = ConfigurationManager.AppSettings["AtolDriverFolderPath"];
            _comPort = ConfigurationManager.AppSettings["AtolDriverComPort"];

            // bool.Parse throws when the setting is missing or is not true or false, and this runs
            // outside the try, so the constructor itself fails.
            var isEnabled = bool.Parse(ConfigurationManager.AppSettings["AtolPrintingServiceEnabled"]);

            ServiceStatus = isEnabled ? AtolPrintingServiceStatus.Enabled : AtolPrintingServiceStatus.Disabled;

            if (isEnabled == false)
                return;

            // A driver failure here is not thrown: the status becomes Corrupted and StartService
            // will try to create the driver again.
            try
            {
                _atolDriver = new AtolDriver(_driverPath, _comPort);
            }
            catch (Exception ex)
            {
                ServiceStatus = AtolPrintingServiceStatus.Corrupted;
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось инициализировать драйвер ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't initialize Atol driver", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
            }
        }

        public void StartService()
        {
            // Enabled and Corrupted both go on, so a failed start can be retried by calling this
            // again.
            if (ServiceStatus == AtolPrintingServiceStatus.Disabled || ServiceStatus == AtolPrintingServiceStatus.Running)
                return;

            try
            {
                if (_atolDriver == null)
                    _atolDriver = new AtolDriver(_driverPath, _comPort);

                // The port is read from the same setting as _comPort; model and baud rate are
                // fixed.
                var settings = new AtolSettings
                {
                    Model = SettingsModel.AtolKkmServer,
                    Port = SettingsPort.Com,
                    ComFile = ConfigurationManager.AppSettings["AtolDriverComPort"],
                    BaudRate = SettingsBaudRate.Baud115200
                };

                _atolDriver.SetSettings(settings);
                _atolDriver.Open();

                // A failed check throws into the catch below, so the status becomes Corrupted and
                // Running is never set.
                ServiceStartupCheckers();
                InitializeStartupParameters();

                ServiceStatus = AtolPrintingServiceStatus.Running;
            }
            catch (Exception ex)
            {
                ServiceStatus = AtolPrintingServiceStatus.Corrupted;
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось запустить сервис печати АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't start Atol printing service", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        /// <summary>
        /// Returns a snapshot of the in-memory state, not a fresh query of the device.
        /// </summary>
        public OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            CheckDriverIsInitialize();

            return new OperatorSessionInfoModel
            {
                ShiftIsOpened = _shiftIsOpened,
                CashAmount = _cashAmount,
                CashLimit = _cashLimit,
                ShiftOpeningTime = _shiftOpeningTime
            };
        }

        public void OperatorLogin(string operatorName, string operatorInn, double cashLimit)
        {
            CheckDriverIsInitialize();

            try
            {
                // The cash limit is stored only if the driver login succeeds; passing 0 turns the
                // limit off.
                _atolDriver.OperatorLogin(operatorName, operatorInn);
                _cashLimit = cashLimit;
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось выполнить логин в ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't login operator", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        public void OpenShift()
        {
            CheckDriverIsInitialize();

            // A second call while the shift is open does nothing and keeps the first opening time.
            if (_shiftIsOpened)
                return;

            try
            {
                _atolDriver.OpenShift();
                // Local time is used here and in CheckServiceUptime, so the 24-hour count starts
                // from this call.
                _shiftOpeningTime = DateTime.Now;
                _shiftIsOpened = true;
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось открыть смену в ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't open shift", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        public void CloseShift(CloseShiftModel model)
        {
            CheckDriverIsInitialize();

            if (_shiftIsOpened == false)
                return;

            try
            {
                // Example: the first close with PerformEncashment true sends true; a later close
                // with true skips the call, and one with false sends false. If sending fails, the
                // cached value is not updated and the shift stays open.
                if (_performEncashmentParameter == null || _performEncashmentParameter != model.PerformEncashment)
                {
                    SetEncashmentParameter(model.PerformEncashment);
                    _performEncashmentParameter = model.PerformEncashment;
                }

                _atolDriver.CloseShift();
                _shiftOpeningTime = null;
                _shiftIsOpened = false;

                // Encashment empties the drawer, so the tracked cash is reset; without it the
                // amount carries over into the next shift.
                if (model.PerformEncashment)
                    _cashAmount = 0;
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось закрыть смену в ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't close shift", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        /// <summary>
        /// Order matters: the paper fiscal receipt, then the optional electronic copy, then the
        /// non-fiscal ticket slips. If a step throws, the later steps do not run.
        /// </summary>
        public void PrintSellReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            RegisterOrderReceipt(model, ReceiptType.Sell);

            if (model.SendElectronicalReceipt)
                RegisterOrderReceipt(model, ReceiptType.Sell, true);

            PrintOrderInReceipt(model);
        }

        /// <summary>
        /// Same as the sale path but without printing ticket slips.
        /// </summary>
        public void PrintReturnReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            RegisterOrderReceipt(model, ReceiptType.SellReturn);

            if (model.SendElectronicalReceipt)
                RegisterOrderReceipt(model, ReceiptType.SellReturn, true);
        }

        /// <summary>
        /// Opens a receipt, adds one position per ticket at quantity 1 with the Nds20 tax type,
        /// records the payment, prints a footer line and closes the receipt. The guards are
        /// repeated here because this method also applies the cash limit.
        /// </summary>
        private void RegisterOrderReceipt(OrderReceiptModel order, ReceiptType receiptType, bool electronicalReceipt = false)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            // Only a paper cash sale is checked against the limit: the electronic copy of the same
            // order would count the cash twice, and returns lower the cash.
            if (Equals(ReceiptType.Sell, receiptType)
                && order.PaymentType == Enums.PaymentType.Cash
                && electronicalReceipt == false)
            {
                // The check uses the sum of ticket prices, not PaymentSum. Example: limit 10000,
                // drawer 9500, tickets at 400 and 200 give 10100, which throws before any receipt
                // is opened.
                CheckInputCashLimit(order.TicketsInOrder.Sum(t => t.Price));
            }

            try
            {
                if (electronicalReceipt == false)
                    _atolDriver.OpenReceipt(receiptType);
                else
                    _atolDriver.OpenElectronicalReceipt(receiptType, order.UserPhoneOrEmail);

                foreach (var ticket in order.TicketsInOrder)
                    _atolDriver.RegisterPosition(GetTicketInfo(ticket), ticket.Price, 1, TaxType.Nds20, true);

                var paymentType = order.PaymentType == Enums.PaymentType.Cash ? PaymentType.Cash : PaymentType.NonCash;
                _atolDriver.RegisterPayment(order.PaymentSum, paymentType);

                _atolDriver.PrintText(new PrintTextParameters { Alignment = ParameterAlignment.Center, Text = "Сайт проверки ФПД   www.nalog.ru" });

                _atolDriver.CloseReceipt();

                // Electronic payments and electronic copies leave the tracked drawer amount
                // unchanged.
                if (order.PaymentType == Enums.PaymentType.Electronically || electronicalReceipt)
                    return;

                switch (receiptType)
                {
                    case ReceiptType.Sell:
                        // Example: a cash sale of tickets at 500 and 700 adds 1200, whatever
                        // PaymentSum holds.
                        _cashAmount += order.TicketsInOrder.Sum(t => t.Price);
                        break;
                    case ReceiptType.SellReturn:
                        // Returns subtract the ticket total with no check against the drawer
                        // amount.
                        _cashAmount -= order.TicketsInOrder.Sum(t => t.Price);
                        break;
                }
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось зарегистрировать чек в ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't register order receipt", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });

                // Cancels the partly built receipt so the device is not left with an open
                // document; if the cancel itself throws, that exception propagates instead of the
                // original one.
                _atolDriver.CancelReceipt();
                throw;
            }
        }

        /// <summary>
        /// Prints one slip per ticket inside a single non-fiscal document: optional Code128
        /// barcode, event title and date, ticket line, optional QR code, optional stored picture
        /// and the device cliche, separated by blank lines.
        /// </summary>
        private void PrintOrderInReceipt(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();

            try
            {
                _atolDriver.BeginNonfiscalDocument();

                foreach (var ticket in order.TicketsInOrder)
                {
                    if (_printBarcodeOnTicket)
                    {
                        _atolDriver.PrintBarcode(new PrintBarcodeParameters
                        {
                            Value = ticket.BarcodeKey,
                            BarcodeType = BarcodeType.Code128,
                            BarcodePrintText = true,
                            Alignment = ParameterAlignment.Center
                        });

                        _atolDriver.PrintText(new PrintTextParameters { Text = "" });
                    }

                    _atolDriver.PrintText(new PrintTextParameters { Alignment = ParameterAlignment.Center, Text = $"Событие: {order.EventTitle}" });
                    _atolDriver.PrintText(new PrintTextParameters { Alignment = ParameterAlignment.Center, Text = $"Дата: {order.EventDate}" });
                    _atolDriver.PrintText(new PrintTextParameters { Text = "" });
                    _atolDriver.PrintText(new PrintTextParameters { Alignment = ParameterAlignment.Center, Text = $"{GetTicketInfo(ticket)}" });
                    _atolDriver.PrintText(new PrintTextParameters { Text = "" });

                    if (_printBarcodeOnTicket)
                    {
                        _atolDriver.PrintBarcode(new PrintBarcodeParameters
                        {
                            Value = ticket.QrCodeKey,
                            BarcodeType = BarcodeType.Qr,
                            Alignment = ParameterAlignment.Center,
                            Scale = 5
                        });

                        _atolDriver.PrintText(new PrintTextParameters { Text = "" });
                    }

                    if (_printPictureOnTicket)
                    {
                        _atolDriver.PrintPictureByNumber(new PrintPictureByNumberParameters
                        {
                            PictureNumber = _pictureNumber,
                            LeftMargin = 50
                        });

                        _atolDriver.PrintText(new PrintTextParameters { Text = "" });
                    }

                    _atolDriver.PrintCliche();
                }

                _atolDriver.EndNonfiscalDocument();
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось напечатать билеты: {ex.Message}" });
                _logger.Write(new { description = "Can't print order receipt", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });

                // Ends the nonfiscal document left open on the device so the next operation can
                // start a new document.
                _atolDriver.EndNonfiscalDocument();
                throw;
            }
        }

        /// <summary>
        /// Builds the ticket line from the type plus an optional row and seat. Example: type VIP,
        /// row 3 and a blank seat give "VIP ряд 3".
        /// </summary>
        private string GetTicketInfo(TicketReceiptModel ticket)
        {
            var ticketInfo = $"{ticket.TicketType}";

            if (string.IsNullOrWhiteSpace(ticket.RowNumber) == false)
                ticketInfo += $" ряд {ticket.RowNumber}";

            if (string.IsNullOrWhiteSpace(ticket.SeatNumber) == false)
                ticketInfo += $" место {ticket.SeatNumber}";

            return ticketInfo;
        }

        /// <summary>
        /// An X report needs an open shift but, unlike receipts, not the 24-hour check.
        /// </summary>
        public void PrintXReport()
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();

            try
            {
                _atolDriver.Report(ReportType.X);
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось распечатать X-отчет: {ex.Message}" });
                _logger.Write(new { description = "Can't print X report", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        public void SetCashIncome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            // The limit check runs before the driver call, so a deposit over the limit never
            // reaches the device.
            CheckInputCashLimit(sum);

            try
            {
                _atolDriver.CashIncome(sum);
                _cashAmount += sum;
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не зарегистрировать внесение наличных: {ex.Message}" });
                _logger.Write(new { description = "Can't set cash income", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        public void SetCashOutcome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            // A withdrawal may not take the tracked amount below zero. Example: with 300 in the
            // drawer, 300 passes and 300.01 throws.
            CheckOutcomeCashLimit(sum);

            try
            {
                _atolDriver.CashOutcome(sum);
                _cashAmount -= sum;
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не зарегистрировать снятие наличных: {ex.Message}" });
                _logger.Write(new { description = "Can't set cash outcome", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        private void SetEncashmentParameter(bool performEncashment)
        {
            try
            {
                // Its only caller, CloseShift, has already checked the driver; a failure here is
                // logged with the critical tag rather than the warning tags used elsewhere.
                _atolDriver?.SetEncashmentParameter(performEncashment);
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Невозможно изменить параметр инкасации: {ex.Message}" });
                _logger.Write(new { description = "Can't set encashment parameter", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "critical" });
                throw;
            }
        }

        /// <summary>
        /// Closes the device connection and then disposes the driver; failures are reported and
        /// rethrown, so Dispose can throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _atolDriver?.Close();
                _atolDriver?.Dispose();
            }
            catch (Exception ex)
            {
                OnAtolError(new AtolErrorEventArgs { Message = $"Не удалось отключить драйвер ККТ АТОЛ: {ex.Message}" });
                _logger.Write(new { description = "Can't close Atol driver", message = LoggerHelper.UnwindEx(ex), stackTrace = ex.StackTrace }, new[] { "warning", "atol-error" });
                throw;
            }
        }

        private void OnAtolError(AtolErrorEventArgs e)
        {
            // Handlers run synchronously on the calling thread, before the exception that usually
            // follows is thrown.
            AtolError?.Invoke(this, e);
        }

        private void OnSessionInfoChanged()
        {
            // Builds the same snapshot as GetOperatorSessionInfo, including its driver check,
            // before raising SessionInfoChanged.
            var sessionInfo = GetOperatorSessionInfo();
            SessionInfoChanged?.Invoke(this, sessionInfo);
        }

        /// <summary>
        /// Queries all three status sources first, then validates them in the order device, FN
        /// info, OFD exchange; the first blocking problem throws.
        /// </summary>
        private void ServiceStartupCheckers()
        {
            var deviceStatus = _atolDriver.GetDeviceStatus();
            var fnInfo = _atolDriver.GetFnInfo();
            var ofdExchangeStatus = _atolDriver.GetOfdExchangeStatus();

            DeviceStatusCheckers(deviceStatus);
            FnInfoCheckers(fnInfo);
            OfdExchangeCheckers(ofdExchangeStatus);

            // Example: a device clock 90 seconds off differs by 1.5 minutes and is reset to local
            // time; one 40 seconds off is left alone.
            if (Math.Abs((deviceStatus.DeviceDateTime - DateTime.Now).TotalMinutes) > 1)
                _atolDriver.SetDateTime(DateTime.Now);

            // A receipt left open on the device is cancelled so that new receipts can be opened.
            if (deviceStatus.ReceiptType != ReceiptType.None)
                _atolDriver.CancelReceipt();
        }

        /// <summary>
        /// Each flag raises its own exception, so only the first flag that is set gets reported.
        /// </summary>
        private void DeviceStatusCheckers(DeviceStatus deviceStatus)
        {
            if (deviceStatus.IsCashDrawerOpened)
                throw new Exception("Денежный ящик открыт");
            if (deviceStatus.IsPaperPresent == false)
                throw new Exception("Отсутствует чековая лента");
            if (deviceStatus.IsCoverOpened)
                throw new Exception("Открыта крышка");
            if (deviceStatus.IsPrinterConnectionLost)
                throw new Exception("Потеряна связь с печатным аппаратом");
            if (deviceStatus.IsPrinterError)
                throw new Exception("Невосстановимая ошибка печатного аппарата");
            if (deviceStatus.IsCutError)
                throw new Exception("Ошибка отрезчика");
            if (deviceStatus.IsPrinterOverheat)
                throw new Exception("Перегрев печатного аппарата");
            if (deviceStatus.IsDeviceBlocked)
                throw new Exception("ККТ заблокирована из-за ошибок");
        }

        private void FnInfoCheckers(FnInfo fnInfo)
        {
            if (fnInfo.FnNeedReplacement)
                throw new Exception("Требуется срочная замена ФН");
            if (fnInfo.FnExhausted)
                throw new Exception("Исчерпан ресурс ФН");
            if (fnInfo.FnMemoryOverflow)
                throw new Exception("Память ФН переполнена");
            if (fnInfo.FnCriticalError)
                throw new Exception("Критическая ошибка ФН");
            // A timeout only raises AtolError and does not stop startup.
            if (fnInfo.FnOfdTimeout)
                OnAtolError(new AtolErrorEventArgs { Message = "Превышено время ожидания ответа от ОФД" });
        }

        private void OfdExchangeCheckers(OfdExchangeStatus ofdExchangeStatus)
        {
            // Unsent documents are reported with their count and date but do not stop startup.
            if (ofdExchangeStatus.UnsentDocumentsCount != 0)
            {
                OnAtolError(new AtolErrorEventArgs
                {
                    Message = "Имеются неотправленные в ОФД документы " +
                              $"({ofdExchangeStatus.UnsentDocumentsCount} штук начиная с {ofdExchangeStatus.UnsentDocumenDateTime} числа)"
                });
            }
        }

        private void InitializeStartupParameters()
        {
            var shiftState = _atolDriver.GetShiftState();

            // An expired shift is treated as open so it can still be closed; CheckServiceUptime
            // then refuses receipts if its opening time is 24 hours or more ago.
            if(shiftState.ShiftState == ShiftState.Open || shiftState.ShiftState == ShiftState.Expired)
            {
                _shiftIsOpened = true;
                _shiftOpeningTime = shiftState.ShiftOpeningTime;
            }

            // The drawer sum comes from the device and replaces any amount tracked before.
            _cashAmount = _atolDriver.GetCashSumInCashDrawer();
            _printBarcodeOnTicket = bool.Parse(ConfigurationManager.AppSettings["AtolPrintBarcodesOnTicket"]);
            _printPictureOnTicket = bool.Parse(ConfigurationManager.AppSettings["AtolPrintPictureOnTicket"]);

            if(_printPictureOnTicket)
                _pictureNumber = int.Parse(ConfigurationManager.AppSettings["AtolPictureNumber"]);
        }

        private void CheckDriverIsInitialize()
        {
            if (_atolDriver == null)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Драйвер АТОЛ не проинициализирован" });
                throw new Exception("Atol driver is not initialized");
            }
        }

        private void CheckShiftIsOpen()
        {
            if (_shiftIsOpened == false)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Смена не открыта" });
                throw new Exception("Shift is closed");
            }
        }

        private void CheckInputCashLimit(double inputCashSum)
        {
            // A limit within 0.001 of zero means there is no limit.
            if (Math.Abs(_cashLimit) < 0.001)
                return;

            if (_cashAmount + inputCashSum > _cashLimit)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Сумма превышает максимальный лимит наличных в кассе" });
                throw new Exception("Cash sum is more than cash limit");
            }
        }

        private void CheckOutcomeCashLimit(double outcomeCashSum)
        {
            if (_cashAmount - outcomeCashSum < 0)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Сумма превышает количество наличных в кассе" });
                throw new Exception("Cash sum is more than cash in cashdrawer");
            }
        }

        private void CheckServiceUptime()
        {
            if (_shiftOpeningTime == null)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Не задано время открытия смены" });
                throw new Exception("Shift opening time is not specified");
            }

            // The bound is inclusive: a shift opened exactly 24 hours ago is already rejected.
            if ((DateTime.Now - _shiftOpeningTime.Value) >= _maxUptime)
            {
                OnAtolError(new AtolErrorEventArgs { Message = "Смена открыта более 24-х часов назад" });
                throw new Exception("Shift is opened more than 24 hours ago");
            }
        }
    }
}
