/*
 * Drives a fiscal receipt printer through the AtolDriver wrapper for the receipt printing service:
 * it opens the device, checks its health, tracks the shift and the drawer cash, and prints sell,
 * return and correction receipts together with non-fiscal event headers and tickets. The
 * constructor finds the driver folder in the registry and creates the driver. StartService
 * configures and opens the COM connection, runs the startup checks and reads the device's shift
 * state and cash. OperatorLogin stores the operator credentials and cash limit that later shift
 * and receipt calls send again, and SetUpReceiptPrintingParameters must be called before any print
 * method. Fields shared by all members mirror the device state: shift flag, opening time, cached
 * drawer cash and the last encashment setting written. Every failure raises ReceiptServiceError
 * with a user-facing Russian message, is logged, and is rethrown to the caller.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Veltelix.AtolDriverAdapter;
using Veltelix.AtolDriverAdapter.Enum;
using Veltelix.AtolDriverAdapter.Model;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;

namespace Veltelix.Booking.ReceiptPrintingService.Services
{
    /// <summary>
    /// One instance owns one driver connection on one COM port; Dispose closes it.
    /// </summary>
    public class AtolPrintingService : IReceiptPrintingService, IDisposable
    {
        private readonly string _driverPath;
        private readonly string _comPort;
        private readonly ILogger _logger;

        /// <summary>
        /// Stays null when the constructor could not create the driver; StartService tries to
        /// create it again, and every public operation checks it first through
        /// CheckDriverIsInitialize.
        /// </summary>
        private AtolDriver _atolDriver;

        private string _operatorName;
        private string _operatorInn;
        /// <summary>
        /// Set by OperatorLogin and 0 before that; a limit within 0.001 of zero turns off both cash
        /// limit checks.
        /// </summary>
        private double _cashLimit;
        /// <summary>
        /// Local copy of the drawer cash, read again from the device after each operation that can
        /// change it; the limit checks compare against this copy, not a fresh device reading.
        /// </summary>
        private double _cashAmount;
        
        /// <summary>
        /// Set from the device at startup and changed only by OpenShift and CloseShift; OpenShift
        /// and CloseShift return early based on this flag.
        /// </summary>
        private bool _shiftIsOpened;
        /// <summary>
        /// Null whenever no open shift is known; CheckServiceUptime rejects printing while it is
        /// null.
        /// </summary>
        private DateTime? _shiftOpeningTime;
        private readonly TimeSpan _maxUpTime = TimeSpan.FromHours(24);

        private PrintingParameters _printingParameters;

        /// <summary>
        /// Null until the first CloseShift writes the setting; afterwards it holds the last value
        /// written, so the device setting is rewritten only when a close asks for a different
        /// value.
        /// </summary>
        private bool? _performEncashmentParameter;

        public ReceiptPrintingServiceStatus ServiceStatus { get; private set; }

        public event EventHandler<ServiceErrorEventArgs> ReceiptServiceError;

        /// <summary>
        /// The registry reads sit outside the try block, so a missing key or value makes the
        /// constructor throw instead of marking the service Corrupted.
        /// </summary>
        public AtolPrintingService(string comPort, ILogger logger)
        {
            _logger = logger;
            // Opens the 32-bit registry view of the local machine hive, where the driver's install
            // settings are read.
            var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var atolKey = key.OpenSubKey(@"SOFTWARE\ATOL\Drivers\10.0\KKT");
            key.Dispose();
            // The driver binaries are taken from the bin subfolder of INSTALL_DIR, e.g. "D:\Drv"
            // becomes "D:\Drv\bin".
            _driverPath = atolKey.GetValue("INSTALL_DIR").ToString() + "\\bin";
            atolKey.Dispose();
            _comPort = comPort;
            try
            {
                // Set before the driver is created so that a failure below overwrites it with
                // Corrupted; the exception is then swallowed and _atolDriver stays null.
                ServiceStatus = ReceiptPrintingServiceStatus.Enabled;
                _atolDriver = new AtolDriver(_driverPath, _comPort);
            }
            catch (Exception e)
            {
                ServiceStatus = ReceiptPrintingServiceStatus.Corrupted;
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось инициализировать драйвер ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't initialize Atol driver", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
            }
        }

        /// <summary>
        /// Stored without checks; the print methods read its flags directly, so it must be set
        /// before the first print call.
        /// </summary>
        public void SetUpReceiptPrintingParameters(PrintingParameters printingParameters) => _printingParameters = printingParameters;

        /// <summary>
        /// Returns at once when the service is Disabled or already Running; Enabled and Corrupted
        /// both proceed, so a corrupted service can be started again. Any failure marks it
        /// Corrupted, raises the event, logs and rethrows.
        /// </summary>
        public void StartService()
        {
            if (ServiceStatus == ReceiptPrintingServiceStatus.Disabled || ServiceStatus == ReceiptPrintingServiceStatus.Running) return;
            try
            {
                if (_atolDriver == null)
                    _atolDriver = new AtolDriver(_driverPath, _comPort);

                // The connection settings are fixed: one device model, a COM port connection on
                // the given port, at 115200 baud.
                _atolDriver.SetSettings(new AtolSettings
                {
                    Model = SettingsModel.KKT_MODEL_FPRINT_ONLINE,
                    Port = SettingsPort.KKT_PORT_COM,
                    ComFile = _comPort,
                    BaudRate = SettingsBaudRate.KKT_BAUDRATE_115200
                });
                _atolDriver.Open();

                // The checks throw on hardware or fiscal storage faults, so the shift state is
                // read and the status becomes Running only on a device that passed them.
                ServiceStartupCheckers();

                InitializeStartupParameters();

                ServiceStatus = ReceiptPrintingServiceStatus.Running;
            }
            catch (Exception e)
            {
                ServiceStatus = ReceiptPrintingServiceStatus.Corrupted;
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось запустить сервис печати АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't start Atol printing service", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        private void InitializeStartupParameters()
        {
            var shiftState = _atolDriver.GetShiftState();
            // An expired shift is counted as opened too, so OpenShift will return early and the
            // shift has to be closed with CloseShift before a new one can be opened.
            if (shiftState.ShiftState == ShiftState.ShiftIsOpened || shiftState.ShiftState == ShiftState.ShiftIsExpired)
            {
                _shiftIsOpened = true;
                // CheckServiceUptime measures the 24-hour limit from the device-reported opening
                // time.
                _shiftOpeningTime = shiftState.ShiftOpeningTime;
            }
            // The drawer cash is read whether or not a shift is open.
            UpdateCashAmount();
        }

        /// <summary>
        /// Asks the device for the current drawer cash and replaces the cached value.
        /// </summary>
        private void UpdateCashAmount() => _cashAmount = _atolDriver.GetCashSumInCashDrawer();

        #region Operator management methods

        /// <summary>
        /// Returns only the cached fields without querying the device, so the values reflect the
        /// last startup, shift or cash operation.
        /// </summary>
        public OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            CheckDriverIsInitialize();

            return new OperatorSessionInfoModel
            {
                ShiftIsOpened = _shiftIsOpened,
                CashAmount = _cashAmount,
                CashLimit = _cashLimit,
                ShiftOpeningTime = _shiftOpeningTime,
            };
        }

        /// <summary>
        /// The credentials and limit are stored before the device call, so they are kept even if
        /// the device login throws; OpenShift, CloseShift and RegisterOrderReceipt send them again
        /// before their own device operations.
        /// </summary>
        public void OperatorLogin(OperatorLoginModel model)
        {
            CheckDriverIsInitialize();
            try
            {
                _operatorName = model.OperatorName;
                _operatorInn = model.OperatorInn;
                _cashLimit = model.CashLimit;

                _atolDriver.OperatorLogin(_operatorName, _operatorInn);
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось выполнить логин в ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't login operator", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        /// <summary>
        /// Does nothing when a shift is already known to be open. The opening time is taken from
        /// the local clock, not from the device.
        /// </summary>
        public void OpenShift()
        {
            CheckDriverIsInitialize();

            if (_shiftIsOpened) return;

            try
            {
                // Sends the stored operator credentials again before opening the shift on the
                // device.
                _atolDriver.OperatorLogin(_operatorName, _operatorInn);
                _atolDriver.OpenShift();
                _shiftOpeningTime = DateTime.Now;
                _shiftIsOpened = true;
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось открыть смену в ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't open shift", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});

                throw;
            }
            finally
            {
                // Runs on success and on failure; it only raises an event when a document stayed
                // open and never throws itself.
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// Does nothing when no shift is known to be open.
        /// </summary>
        public void CloseShift(CloseShiftModel model)
        {
            CheckDriverIsInitialize();

            if (!_shiftIsOpened) return;

            try
            {
                _atolDriver.OperatorLogin(_operatorName, _operatorInn);

                // Writes the setting when nothing is cached or the cached value differs: cache
                // null and request true writes, cache true and request true skips, cache true and
                // request false writes.
                if (!(_performEncashmentParameter.HasValue && _performEncashmentParameter.Value == model.PerformEncashment))
                {
                    // The cache is updated after the device call, so a failed write is retried on
                    // the next close.
                    SetEncashmentParameter(model.PerformEncashment);
                    _performEncashmentParameter = model.PerformEncashment;
                }

                _atolDriver.CloseShift();
                // Shift state is cleared only after the device accepted the close, so a failed
                // close leaves the shift marked open.
                _shiftOpeningTime = null;
                _shiftIsOpened = false;
                // Reads the drawer cash again, so the cache reflects whatever the shift close did
                // to the drawer.
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось закрыть смену в ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't close shift", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }
        #endregion
        #region Printing methods

        /// <summary>
        /// Prints up to three separate documents in order: the event header, the fiscal receipt and
        /// the tickets. A failure in one throws, so the later parts are not printed. Orders with a
        /// payment sum of zero or less get no fiscal receipt, only the header and tickets.
        /// </summary>
        public void PrintSellReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            if (_printingParameters.PrintEventHeader)
                PrintEventHeader(model);

            if (model.PaymentSum > 0)
                RegisterOrderReceipt(model, ReceiptType.TypeSell);

            if (_printingParameters.PrintTickets)
                PrintOrderInReceipt(model);
        }

        /// <summary>
        /// Rejects a payment sum of zero or less before anything is printed; return receipts get no
        /// header and no ticket printout.
        /// </summary>
        public void PrintReturnReceipt(OrderReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            if (model.PaymentSum <= 0)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Нельзя возвращать чеки с нулевой стоимостью"});
                throw new Exception("Can`t print return receipt with 0 price");
            }

            RegisterOrderReceipt(model, ReceiptType.TypeReturn);
        }

        /// <summary>
        /// Requires an open shift that is less than 24 hours old, as the other fiscal receipts do.
        /// </summary>
        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();

            RegisterSellCorrectionReceipt(model);
        }

        /// <summary>
        /// Reprints the device's last document between the optional header and tickets. It skips
        /// the uptime check, so it still works on a shift older than 24 hours.
        /// </summary>
        public void PrintLastReceipt(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();

            if (_printingParameters.PrintEventHeader)
                PrintEventHeader(order);

            try
            {
                _atolDriver.Report(ReportType.LastDocument);
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось распечатать последний документ: {e.Message}"});
                _logger.Write(new {Message = "Can't print last document", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }

            if (_printingParameters.PrintTickets)
                PrintOrderInReceipt(order);
        }

        /// <summary>
        /// The checks are repeated here so the method holds its own preconditions. The cash limit
        /// is tested against the sum of ticket prices minus discounts, not PaymentSum: tickets 500
        /// with discount 100 and 300 with none give 700, and with 9500 cached and a limit of 10000
        /// the total 10200 fails. Non-cash payments skip the limit check.
        /// </summary>
        private void RegisterOrderReceipt(OrderReceiptModel order, ReceiptType receiptType)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckServiceUptime();
            switch (receiptType)
            {
                case ReceiptType.TypeSell:
                    if (order.PaymentType == OrderPaymentType.PaymentByCash)
                        CheckInputCashLimit(order.TicketsInOrder.Sum(t => t.Price - t.Discount));
                    break;
                case ReceiptType.TypeReturn:
                    if (order.PaymentType == OrderPaymentType.PaymentByCash)
                        CheckOutcomeCashLimit(order.TicketsInOrder.Sum(t => t.Price - t.Discount));
                    break;
            }

            try
            {
                _atolDriver.OperatorLogin(_operatorName, _operatorInn);
                // Opens a fiscal receipt of the requested type, passing the buyer's phone or email
                // from the order.
                _atolDriver.OpenReceipt(receiptType, order.UserPhoneOrEmail);
                // The item type comes from the printing parameters and is the same for every
                // position in the receipt.
                var itemType = GetReceiptItemType();
                foreach (var ticket in order.TicketsInOrder)
                {
                    // Each ticket is one position of quantity 1 at its price net of discount, with
                    // the discount also passed separately: price 500 and discount 100 give Price
                    // 400 and Discount 100. Every position has no VAT.
                    _atolDriver.RegisterPosition(new Position
                    {
                        Name = GetTicketInfo(ticket, order),
                        Price = ticket.Price - ticket.Discount,
                        Quantity = 1,
                        Discount = ticket.Discount,
                        TaxType = TaxType.NoVat,
                        AgentType = ticket.AgentType,
                        Inn = ticket.Inn,
                        ItemType = itemType
                    });
                }
                var type = order.PaymentType == OrderPaymentType.PaymentByCash ? PaymentType.PaymentCash : PaymentType.PaymentElectronically;
                // The payment amount is the order's PaymentSum, passed as given and not derived
                // from the positions above.
                _atolDriver.RegisterPayment(order.PaymentSum, type);
                _atolDriver.PrintText(new PrintTextParameters {Alignment = ParameterAlignment.Center, Text = "Сайт проверки ФПД   www.nalog.ru"});
                _atolDriver.CloseReceipt();
                // The drawer cash is read again after the receipt closes, so the next cash limit
                // check sees the new amount.
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось зарегистрировать чек в ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't register order receipt", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// The FFD version is read outside the try block, so a failure there reaches the caller
        /// without the event or log entry. The correction details are sent before the receipt is
        /// opened.
        /// </summary>
        private void RegisterSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            var ffdVersion = _atolDriver.GetFfdVersion();
            try
            {
                _atolDriver.RegisterCorrectionInfo(model.CorrectionBasis, model.CorrectionDocumentNumber,
                    model.CorrectionDocumentDate, model.CorrectionType);

                _atolDriver.OpenReceipt(ReceiptType.TypeCorrection, string.Empty);
                var type = model.ReceiptToCorrect.PaymentType == OrderPaymentType.PaymentByCash ? PaymentType.PaymentCash : PaymentType.PaymentElectronically;
                // For FFD 1.0 and 1.05 the whole corrected receipt becomes one position at
                // PaymentSum.
                if (ffdVersion == FnFFDVersion.Ffd_1_0_5 || ffdVersion == FnFFDVersion.Ffd_1_0_0)
                {
                    _atolDriver.RegisterPosition(new Position
                    {
                        Name = "Коррекция прихода",
                        Price = model.ReceiptToCorrect.PaymentSum,
                        Quantity = 1,
                        TaxType = TaxType.NoVat
                    });
                    _atolDriver.RegisterPayment(model.ReceiptToCorrect.PaymentSum, type);
                    _atolDriver.CloseReceipt();
                }
                else if ((ffdVersion == FnFFDVersion.Ffd_1_1_0))
                {
                    foreach (var ticket in model.ReceiptToCorrect.TicketsInOrder)
                    {
                        _atolDriver.RegisterPosition(new Position
                        {
                            Name = GetTicketInfo(ticket, model.ReceiptToCorrect),
                            Price = ticket.Price - ticket.Discount,
                            Quantity = 1,
                            Discount = ticket.Discount,
                            TaxType = TaxType.NoVat,
                            AgentType = ticket.AgentType,
                            Inn = ticket.Inn
                        });
                    }
                    _atolDriver.RegisterPayment(model.ReceiptToCorrect.PaymentSum, type);
                    _atolDriver.CloseReceipt();
                }
                else
                {
                    // With any other FFD version, nothing is registered: the opened receipt is
                    // cancelled and the call fails.
                    OnServiceError(new ServiceErrorEventArgs {Message = $"Версия ФФД не установлена. Обратитесь к поставщику оборудования!"});
                    _atolDriver.CancelReceipt();
                    throw new Exception("FFD version is not set");
                }
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось зарегистрировать чек в ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't register correction receipt", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
            finally
            {
                CheckDocumentClosed();
            }
        }

        /// <summary>
        /// Prints a short non-fiscal block with the event title and date, each framed by one blank
        /// line.
        /// </summary>
        private void PrintEventHeader(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();
            try
            {
                _atolDriver.BeginNonFiscalDocument();
                FeedDocument(1);
                _atolDriver.PrintText(new PrintTextParameters {Alignment = ParameterAlignment.Center, Text = "Событие: " + order.EventTitle});
                _atolDriver.PrintText(new PrintTextParameters {Alignment = ParameterAlignment.Center, Text = "Дата: " + order.EventDate});
                FeedDocument(1);
                _atolDriver.EndNonFiscalDocument();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось заголовок чека: {e.Message}"});
                _logger.Write(new {Message = "Can't print receipt header", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        /// <summary>
        /// All tickets of the order go into one non-fiscal document. For each ticket it prints, in
        /// this order: optional Code 128 barcode, event, date, tariff when it differs from the
        /// event's default, optional price, seat details, optional QR code, optional picture, then
        /// the cliche.
        /// </summary>
        private void PrintOrderInReceipt(OrderReceiptModel order)
        {
            CheckDriverIsInitialize();
            try
            {
                _atolDriver.BeginNonFiscalDocument();
                foreach (var ticket in order.TicketsInOrder)
                {
                    if (_printingParameters.PrintBarcodeOnTicket)
                    {
                        _atolDriver.PrintBarcode(new PrintBarcodeParameters
                        {
                            Value = ticket.BarcodeKey,
                            BarcodeType = BarcodeType.Barcode128,
                            BarcodePrintText = true,
                            Alignment = ParameterAlignment.Center,
                        });

                        FeedDocument(1);
                    }

                    _atolDriver.PrintText(new PrintTextParameters
                          {
                              Alignment = ParameterAlignment.Center,
                              TextWrap = ParameterTextWrap.Word,
                              Text = "Событие: " + order.EventTitle
                          });
                    FeedDocument(1);
                    _atolDriver.PrintText(new PrintTextParameters
                    {
                        Alignment = ParameterAlignment.Center,
                        TextWrap = ParameterTextWrap.Word,
                        Text = "Дата: " + order.EventDate
                    });
                    FeedDocument(1);

                    // A tariff line is printed only for tickets whose tariff id differs from the
                    // event's default tariff id.
                    if (ticket.TariffId != order.EventDefaultTariffId)
                    {
                        _atolDriver.PrintText(new PrintTextParameters
                        {
                            Alignment = ParameterAlignment.Center,
                            TextWrap = ParameterTextWrap.Word,
                            Text = GetTariff(ticket)
                        });
                        FeedDocument(1);
                    }

                    if (_printingParameters.PrintTicketPrice)
                    {
                        _atolDriver.PrintText(new PrintTextParameters
                        {
                            Alignment = ParameterAlignment.Center,
                            TextWrap = ParameterTextWrap.Word,
                            Text = GetTicketPrice(ticket)
                        });
                        FeedDocument(1);
                    }

                    _atolDriver.PrintText(new PrintTextParameters
                    {
                        Alignment = ParameterAlignment.Center,
                        TextWrap = ParameterTextWrap.Word,
                        Text = GetNonFiscalTicketInfo(ticket) ?? ""
                    });
                    FeedDocument(1);

                    if (_printingParameters.PrintBarcodeOnTicket)
                    {
                        _atolDriver.PrintBarcode(new PrintBarcodeParameters
                        {
                            Value = ticket.QrCodeKey,
                            BarcodeType = BarcodeType.QrCode,
                            Alignment = ParameterAlignment.Center,
                            Scale = _printingParameters.QrCodeScale,
                        });
                        FeedDocument(1);
                    }

                    if (_printingParameters.PrintPictureOnTicket)
                    {
                        // A missing picture number prints picture 0, with a fixed left margin of
                        // 50.
                        _atolDriver.PrintPictureByNumber(new PrintPictureByNumberParameters
                        {
                            PictureNumber = _printingParameters.PictureNumber ?? 0,
                            LeftMargin = 50,
                        });
                        FeedDocument(1);
                    }

                    // Prints the cliche after every ticket, so each ticket ends with it.
                    _atolDriver.PrintCliche();
                }

                _atolDriver.EndNonFiscalDocument();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось напечатать билеты: {e.Message}"});
                _logger.Write(new {Message = "Can't print order receipt", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                // Ends the non-fiscal document left open, so later receipts can start.
                _atolDriver.EndNonFiscalDocument();
                throw;
            }
        }

        /// <summary>
        /// Prints count empty text lines as vertical spacing; a count of zero or less prints
        /// nothing.
        /// </summary>
        private void FeedDocument(int count)
        {
            for (var i = 0; i < count; i++)
            {
                _atolDriver.PrintText(new PrintTextParameters
                {
                    Text = ""
                });
            }
        }

        /// <summary>
        /// Returns the prefix, the value and one trailing space, e.g. ("ряд ", "5") gives "ряд 5 ";
        /// a null, empty or whitespace value gives "", so its prefix is dropped too.
        /// </summary>
        private string AddPreview(string preview, string str) => !string.IsNullOrWhiteSpace(str) ? $"{preview}{str} " : "";

        /// <summary>
        /// A blank tariff gives an empty string, which PrintOrderInReceipt still prints as an empty
        /// line.
        /// </summary>
        private string GetTariff(TicketReceiptModel ticket) => AddPreview("Тариф: ", ticket.Tariff);

        /// <summary>
        /// Builds the fiscal position name on one line. Zone "Stalls", type "Adult", row "3", seat
        /// "12", event "Gala" give "Stalls  Adult ряд 3 место 12  Gala "; the double spaces come
        /// from the " " prefixes following the trailing spaces. Blank parts are left out.
        /// </summary>
        private string GetTicketInfo(TicketReceiptModel ticket, OrderReceiptModel order)
        {
            return $"{""}" +
                $"{AddPreview("", ticket.ZoneName)}" +
                $"{AddPreview(" ", ticket.TicketType)}" +
                $"{AddPreview("ряд ", ticket.RowNumber)}" +
                $"{AddPreview("место ", ticket.SeatNumber)}" +
                $"{AddPreview(" ", order.EventTitle)}";
        }

        /// <summary>
        /// Same seat details for the ticket printout but split over lines: zone, then type, then
        /// row and seat together. The line break before the row is part of the row's prefix, so it
        /// disappears when the row is blank.
        /// </summary>
        private string GetNonFiscalTicketInfo(TicketReceiptModel ticket)
        {
            return $"{""}" +
                $"{AddPreview("", ticket.ZoneName)}" +
                $"{AddPreview("\n", ticket.TicketType)}" +
                $"{AddPreview("\nряд ", ticket.RowNumber)}" +
                $"{AddPreview("место ", ticket.SeatNumber)}";
        }

        /// <summary>
        /// Needs an open shift but not the uptime check, so the X report can still be printed on a
        /// shift older than 24 hours.
        /// </summary>
        public void PrintXReport()
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();

            try
            {
                _atolDriver.Report(ReportType.XReport);
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось распечатать X-отчет: {e.Message}"});
                _logger.Write(new {Message = "Can't print X report", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        /// <summary>
        /// The limit is checked against the cached drawer cash before the device is called: 9000
        /// cached, a limit of 10000 and a deposit of 1500 give 10500, which is refused.
        /// </summary>
        public void SetCashIncome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckInputCashLimit(sum);
            try
            {
                _atolDriver.CashIncome(sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не зарегистрировать внесение наличных: {e.Message}"});
                _logger.Write(new {Message = "Can't set cash income", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        /// <summary>
        /// Refuses a withdrawal larger than the cached drawer cash, but only while a cash limit is
        /// set; with a zero limit no check is made at all.
        /// </summary>
        public void SetCashOutcome(double sum)
        {
            CheckDriverIsInitialize();
            CheckShiftIsOpen();
            CheckOutcomeCashLimit(sum);
            try
            {
                _atolDriver.CashOutcome(sum);
                UpdateCashAmount();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не зарегистрировать снятие наличных: {e.Message}"});
                _logger.Write(new {Message = "Can't set cash outcome", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        /// <summary>
        /// Does nothing when there is no driver. Failures are logged with the critical tag and
        /// rethrown to CloseShift.
        /// </summary>
        private void SetEncashmentParameter(bool performEncashment)
        {
            try
            {
                _atolDriver?.SetEncashmentParameter(performEncashment);
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Невозможно изменить параметр инкасации: {e.Message}"});
                _logger.Write(new {Message = "Can't set encashment parameter", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"critical"});
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Closes the connection, then disposes the driver; a failure raises the event, is logged
        /// and is rethrown from Dispose. The field is not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _atolDriver?.Close();
                _atolDriver?.Dispose();
            }
            catch (Exception e)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не удалось отключить драйвер ККТ АТОЛ: {e.Message}"});
                _logger.Write(new {Message = "Can't close Atol driver", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, tags: new[] {"warning", "atol-error"});
                throw;
            }
        }

        #region Custom event handlers

        /// <summary>
        /// Calls the subscribers synchronously on the caller's thread; with no subscribers nothing
        /// happens.
        /// </summary>
        public void OnServiceError(ServiceErrorEventArgs e)
        {
            ReceiptServiceError?.Invoke(this, e);
        }

        #endregion
        #region Checkers

        /// <summary>
        /// All three status reads happen before any check, so a failing read aborts startup before
        /// anything is judged.
        /// </summary>
        private void ServiceStartupCheckers()
        {
            var deviceStatus = _atolDriver.GetDeviceStatus();
            var fnInfo = _atolDriver.GetFnInfo();
            var ofdExchangeStatus = _atolDriver.GetOfdExchangeStatus();
            
            DeviceStatusCheckers(deviceStatus);
            FnInfoCheckers(fnInfo);
            OfdExchangeCheckers(ofdExchangeStatus);

            // The device clock is set to local time when the two differ by more than one minute:
            // device 10:02:30 against local 10:00:00 is 2.5 minutes apart, so it is reset.
            if (Math.Abs((deviceStatus.DeviceDateTime - DateTime.Now).TotalMinutes) > 1)
                _atolDriver.SetDateTime(DateTime.Now);

            // A receipt left open on the device is cancelled, so the first receipt after startup
            // can be opened.
            if (deviceStatus.ReceiptType != ReceiptType.TypeClosed)
                _atolDriver.CancelReceipt();
        }

        /// <summary>
        /// Throws on the first fault found in this order, so only that one is reported when several
        /// apply; the Russian message becomes the text of StartService's error event.
        /// </summary>
        private void DeviceStatusCheckers(DeviceStatus deviceStatus)
        {
            if (deviceStatus.IsCashDrawerOpened)
                throw new Exception("Денежный ящик открыт");
            if (!deviceStatus.IsPaperPresent)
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
        /// <summary>
        /// The first four fiscal storage conditions stop startup; the OFD timeout only raises a
        /// warning event.
        /// </summary>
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
            if (fnInfo.FnOfdTimeout)
                OnServiceError(new ServiceErrorEventArgs {Message = "Превышено время ожидания ответа от ОФД"});
        }

        /// <summary>
        /// Unsent documents only raise a warning with their count and the time of the first one;
        /// startup still continues.
        /// </summary>
        private void OfdExchangeCheckers(OfdExchangeStatus ofdExchangeStatus)
        {
            if (ofdExchangeStatus.UnsentDocumentsCount != 0)
            {
                OnServiceError(new ServiceErrorEventArgs
                {
                    Message = $"Имеются неотправленные в ОФД документы " + $"({ofdExchangeStatus.UnsentDocumentsCount} штук начиная с {ofdExchangeStatus.UnsentDocumentDateTime} числа)"
                });
            }
        }
        #endregion

        #region Checker methods

        /// <summary>
        /// Raises the user-facing event before throwing, so subscribers see the message even if the
        /// caller catches the exception.
        /// </summary>
        private void CheckDriverIsInitialize()
        {
            if (_atolDriver == null)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Драйвер АТОЛ не проинициализирован"});
                throw new Exception("Atol driver is not initialized");
            }
        }

        /// <summary>
        /// Uses only the cached flag, so it reflects the last startup read or the last OpenShift or
        /// CloseShift call.
        /// </summary>
        private void CheckShiftIsOpen()
        {
            if (!_shiftIsOpened)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Смена не открыта"});
                throw new Exception("Shift is closed");
            }
        }

        /// <summary>
        /// A limit within 0.001 of zero means no limit. A total exactly equal to the limit is
        /// allowed, since only a larger total fails.
        /// </summary>
        private void CheckInputCashLimit(double inputCashSum)
        {
            if (Math.Abs(_cashLimit) < 0.001) return;
            if (_cashAmount + inputCashSum > _cashLimit)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Сумма превышает максимальный лимит наличных в кассе"});
                throw new Exception("Cash sum is more than cash limit");
            }
        }

        /// <summary>
        /// The cash may be taken down to exactly zero; only a negative result fails.
        /// </summary>
        private void CheckOutcomeCashLimit(double outcomeCashSum)
        {
            if (Math.Abs(_cashLimit) < 0.001) return;
            if (_cashAmount - outcomeCashSum < 0)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Сумма превышает количество наличных в кассе"});
                throw new Exception("Cash sum is more than cash in cashdrawer");
            }
        }

        /// <summary>
        /// Compares the local clock with the stored opening time. The limit is reached at exactly
        /// 24 hours: a shift opened at 09:00 is refused at 09:00 the next day.
        /// </summary>
        private void CheckServiceUptime()
        {
            if (!_shiftOpeningTime.HasValue)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Не задано время открытия смены"});
                throw new Exception("Shift opening time is not specified");
            }

            if (DateTime.Now - _shiftOpeningTime.Value >= _maxUpTime)
            {
                OnServiceError(new ServiceErrorEventArgs {Message = $"Смена открыта более 24-х часов назад"});
                throw new Exception("Shift is opened more than 24 hours ago");
            }
        }

        /// <summary>
        /// Only warns through the event when the device reports a document still open; it never
        /// throws, so it is safe in the finally blocks.
        /// </summary>
        private void CheckDocumentClosed()
        {
            if (!_atolDriver.CheckDocumentClosed())
                OnServiceError(new ServiceErrorEventArgs {Message = $"Документ не закрылся. Устраните неполадку"});
        }
        #endregion

        /// <summary>
        /// Only "Service" maps to a service item; "Product", null and any other text give a plain
        /// item.
        /// </summary>
        private ItemType GetReceiptItemType()
        {
            switch (_printingParameters.ReceiptItemType)
            {
                case "Service":
                    return ItemType.Service;
                case "Product":
                    return ItemType.Item;
                default:
                    return ItemType.Item;
            }
        }

        /// <summary>
        /// Prints the price net of discount with the default formatting of the current culture:
        /// price 500 and discount 100 give "Цена: 400 руб.".
        /// </summary>
        private string GetTicketPrice(TicketReceiptModel ticketReceiptModel)
        {
            var price = ticketReceiptModel.Price - ticketReceiptModel.Discount;
            return string.Format("Цена: {0} руб.", price);
        }
    }
}
