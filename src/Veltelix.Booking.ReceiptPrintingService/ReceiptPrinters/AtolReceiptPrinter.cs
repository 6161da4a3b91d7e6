/*
 * Drives an Atol fiscal cash register through the AtolDriver adapter, implementing IReceiptPrinter
 * on top of the ticket-naming helper in BaseReceiptPrinter. The constructor finds the driver's
 * install directory in the 32-bit registry view and tries to create the driver. Initialize must be
 * called next: it applies connection settings, opens the device and runs the startup checks, which
 * throw on unrecoverable device or fiscal-storage faults and report softer problems through the
 * Error event. Sell and return receipts share one path that opens a receipt, registers one
 * position per ticket, adds the commission on sales, registers the payment and closes the receipt.
 * Correction receipts choose their layout from the fiscal data format version the device reports.
 * Most other public members pass straight through to the single _atolDriver instance, which stays
 * null if the constructor could not create it.
 */
using System;
using Microsoft.Win32;
using Veltelix.AtolDriverAdapter;
using Veltelix.AtolDriverAdapter.Enum;
using Veltelix.AtolDriverAdapter.Model;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;
using PrintTextParameters = Veltelix.AtolDriverAdapter.Model.PrintTextParameters;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public class AtolReceiptPrinter : BaseReceiptPrinter, IReceiptPrinter
    {
        /// <summary>
        /// Port name handed both to the AtolDriver constructor and, as ComFile, to the connection
        /// settings built in Initialize.
        /// </summary>
        private readonly string _comPort;
        /// <summary>
        /// Install directory read from the registry with \bin appended; if INSTALL_DIR has no
        /// value, the null-conditional yields null and the path becomes just \bin.
        /// </summary>
        private readonly string _driverPath;
        private readonly ILogger _logger;
        /// <summary>
        /// Not readonly because Initialize creates the driver when the constructor's attempt failed
        /// and left this null; most members call it without a null check.
        /// </summary>
        private AtolDriver _atolDriver;
        /// <summary>
        /// Number of an image stored in the device, printed by PrintInternalPicture; it defaults to
        /// 0.
        /// </summary>
        private readonly int _pictureNumber;
        public event EventHandler<ServiceErrorEventArgs> Error;

        public string VendorName { get; } = "Atol";

        public AtolReceiptPrinter(string comPort, ILogger logger, int pictureNumber = 0)
        {
            _comPort = comPort;
            _logger = logger;
            _pictureNumber = pictureNumber;
            // Opens the 32-bit registry view, so on 64-bit Windows the key is looked up where
            // 32-bit installers write it.
            var baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var driverRegistryKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\ATOL\Drivers\10.0\KKT");
            // OpenSubKey returns its own handle, so the base key can be released before the subkey
            // is read.
            baseRegistryKey.Dispose();
            // A missing driver key makes construction fail, whereas a failure to create the driver
            // below is only logged.
            if (driverRegistryKey == null)
                throw new Exception("Atol driver not installed");

            _driverPath = driverRegistryKey.GetValue("INSTALL_DIR")?.ToString() + @"\bin";
            driverRegistryKey.Dispose();
            _comPort = comPort;

            try
            {
                // If creation throws, the field stays null, the object is still constructed, and
                // Initialize tries again.
                _atolDriver = new AtolDriver(_driverPath, _comPort);
            }
            catch (Exception ex)
            {
                // The failure is logged with warning tags and not rethrown.
                _logger.Write(new { Message = "Can't initialize Atol driver", Exception = LoggerHelper.UnwindEx(ex), ex.StackTrace },
                    new[] { "warning", "atol-error" });
            }
        }

        /// <summary>
        /// Close runs before Dispose, and Dispose runs even when Close fails; a failure in either is
        /// logged and rethrown to the caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                try
                {
                    // Both calls are skipped when the driver was never created.
                    _atolDriver?.Close();
                }
                finally
                {
                    _atolDriver?.Dispose();
                }
            }
            catch (Exception e)
            {
                _logger.Write(new { Message = "Can't close Atol driver", Exception = LoggerHelper.UnwindEx(e), e.StackTrace },
                    new[] { "warning", "atol-error" });

                throw;
            }
        }

        public void Initialize()
        {
            // Second chance to create the driver when the constructor's attempt failed.
            if (_atolDriver == null)
            {
                _atolDriver = new AtolDriver(_driverPath, _comPort);
            }

            // Model auto-detection at 115200 baud; these settings are applied to the driver before
            // Open is called.
            var settings = new AtolSettings
            {
                Model = SettingsModel.LibfptrModelAtolAuto,
                Port = SettingsPort.LibfptrPortUsb,
                ComFile = _comPort,
                BaudRate = SettingsBaudRate.LibfptrPortBr115200
            };

            _atolDriver.SetSettings(settings);

            try
            {
                _atolDriver.Open();
            }
            catch (Exception e)
            {
                // An Open failure is raised through Error with a hint to check the cash register
                // connection and is not rethrown, so the startup checks below still run against
                // the driver.
                OnError(e.Message + ".\n Проверьте подключен ли ККТ.");
            }

            // Exceptions thrown by the startup checks leave Initialize and reach the caller.
            ServiceStartupCheckers();
        }

        public ShiftStateInfo GetShiftState()
        {
            var shiftState = _atolDriver.GetShiftState();
            // Both opened and expired shifts are reported as open together with their opening
            // time; any other state gives IsOpen false and DateTime.MinValue.
            if (shiftState.ShiftState == ShiftState.LibfptrSsOpened || shiftState.ShiftState == ShiftState.LibfptrSsExpired)
            {
                return new ShiftStateInfo(true, shiftState.ShiftOpeningTime);
            }

            return new ShiftStateInfo(false, DateTime.MinValue);
        }

        public void CheckDriverIsInitialize()
        {
            if (_atolDriver == null)
            {
                // The event is raised before the throw, so subscribers receive a readable message
                // even if the exception is caught elsewhere.
                OnError("Драйвер АТОЛ не проинициализирован");
                throw new Exception("Atol driver is not initialized");
            }
        }

        public void OperatorLogin(string operatorName, string operatorInn)
        {    
            _atolDriver.OperatorLogin(operatorName, operatorInn);
        }

        public void OpenShift()
        {
            _atolDriver.OpenShift();
        }

        public void CloseShift()
        {
            _atolDriver.CloseShift();
        }

        private static ItemType GetReceiptItemType(string receiptItemType)
        {
            // Matching is exact and case-sensitive: null, "service" or any other unlisted text
            // falls back to Product.
            switch (receiptItemType)
            {
                case "Service": return ItemType.Service;
                case "Product": return ItemType.Product;
                default: return ItemType.Product;
            }
        }

        private static Position CreateTicketPosition(TicketReceiptModel ticket, OrderReceiptModel order, ItemType itemType)
        {
            // Price is the net unit price and Discount is passed alongside; for example, a ticket
            // priced 1000 with a 200 discount becomes one unit at 800 with discount 200, named by
            // GetTicketPositionText.
            return new Position
            {
                Name = GetTicketPositionText(ticket, order),
                Price = ticket.Price - ticket.Discount,
                Quantity = 1,
                Discount = ticket.Discount,
                TaxType = TaxType.LibfptrTaxNo,
                AgentType = ticket.AgentType,
                Inn = ticket.Inn,
                ItemType = itemType
            };
        }

        private static Position CreateCommissionPosition(double commissionAmount)
        {
            // Commission is a single untaxed service line without an agent, labelled with
            // CompanyCommissionLabel from the base class.
            return new Position
            {
                Name = CompanyCommissionLabel,
                Price = commissionAmount,
                Quantity = 1,
                TaxType = TaxType.LibfptrTaxNo,
                AgentType = AgentType.None,
                ItemType = ItemType.Service
            };
        }

        private void RegisterCommissionPosition(double companyCommission)
        {
            // A zero or negative commission adds no position.
            if (companyCommission > 0)
            {
                _atolDriver.RegisterPosition(CreateCommissionPosition(companyCommission));
            }
        }

        private static PaymentType GetPaymentType(Enums.PaymentType orderPaymentType)
        {
            // Only Cash maps to cash payment; every other payment type is registered as
            // electronic.
            return orderPaymentType == Enums.PaymentType.Cash ? PaymentType.LibfptrPtCash : PaymentType.LibfptrPtElectronically;
        }

        private void PrintReceipt(OrderReceiptModel model, string receiptItemType, ReceiptType receiptType)
        {
            // The customer's phone or e-mail and the electronic-only flag are set when the receipt
            // is opened, before any position.
            _atolDriver.OpenReceipt(receiptType, model.UserPhoneOrEmail, model.IsOnlyElectronicallyReceiptUsed);
            var itemType = GetReceiptItemType(receiptItemType);
            // Each ticket becomes its own position with quantity 1.
            foreach (var ticket in model.TicketsInOrder)
            {
                _atolDriver.RegisterPosition(CreateTicketPosition(ticket, model, itemType));
            }

            // Commission is added only to sale receipts, so a return receipt lists the tickets
            // without it.
            if (receiptType == ReceiptType.LibfptrRtSell)
            {
                RegisterCommissionPosition(model.CompanyCommission);
            }

            // The whole order is paid with one payment of PaymentSum in a single payment type.
            _atolDriver.RegisterPayment(model.PaymentSum, GetPaymentType(model.PaymentType));
            // This line is printed inside the fiscal receipt, centred, before the receipt is
            // closed.
            _atolDriver.PrintText(new PrintTextParameters
            {
                Alignment = ParameterAlignment.LibfptrAlignmentCenter,
                Text = "Сайт проверки ФПД   www.nalog.ru"
            });

            // If an earlier step throws, this method leaves the receipt open;
            // ServiceStartupCheckers cancels an open receipt on the next Initialize.
            _atolDriver.CloseReceipt();
        }

        public void PrintSellReceipt(OrderReceiptModel model, string receiptItemType)
        {
            PrintReceipt(model, receiptItemType, ReceiptType.LibfptrRtSell);
        }

        public void PrintReturnReceipt(OrderReceiptModel model, string receiptItemType)
        {
            PrintReceipt(model, receiptItemType, ReceiptType.LibfptrRtSellReturn);
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            // Read before the try block, so a failure here is neither logged nor raised through
            // Error.
            var version = _atolDriver.GetFfdVersion();
            
            try
            {
                // Correction details are registered before the correction receipt is opened.
                _atolDriver.RegisterCorrectionInfo(model.CorrectionBasis, model.CorrectionDocumentNumber, model.CorrectionDocumentDate, model.CorrectionType);
                // A correction receipt carries no customer contact and is not electronic-only.
                _atolDriver.OpenReceipt(ReceiptType.LibfptrRtSellCorrection, string.Empty, false);
                var convertedPaymentType = GetPaymentType(model.ReceiptToCorrect.PaymentType);

                switch (version)
                {
                    case FnFFDVersion.FFD_1_05:
                    case FnFFDVersion.FFD_1_00:
                        // FFD 1.00 and 1.05 receive one summary position for the whole PaymentSum
                        // instead of per-ticket lines.
                        _atolDriver.RegisterPosition(new Position
                        {
                            Name = "Коррекция чека",
                            Price = model.ReceiptToCorrect.PaymentSum,
                            Quantity = 1,
                            TaxType = TaxType.LibfptrTaxNo
                        });

                        _atolDriver.RegisterPayment(model.ReceiptToCorrect.PaymentSum, convertedPaymentType);
                        _atolDriver.CloseReceipt();
                        break;
                    case FnFFDVersion.FFD_1_10:
                    {
                        // FFD 1.10 repeats the original order's ticket lines, always as Product,
                        // without a commission position.
                        foreach (var ticket in model.ReceiptToCorrect.TicketsInOrder)
                        {
                            _atolDriver.RegisterPosition(CreateTicketPosition(ticket, model.ReceiptToCorrect, ItemType.Product));
                        }

                        _atolDriver.RegisterPayment(model.ReceiptToCorrect.PaymentSum, convertedPaymentType);
                        _atolDriver.CloseReceipt();
                        break;
                    }
                    // An unknown FFD version cancels the correction receipt opened above and fails.
                    default:
                        // Subscribers receive this message and then, from the catch below, a
                        // second one that wraps the thrown exception.
                        OnError("Версия ФФД не установлена. Обратитесь к поставщику оборудования!");
                        _atolDriver.CancelReceipt();
                        throw new Exception("FFD version is not set");
                }
            }
            catch (Exception e)
            {
                // Every failure in the try block, including the unknown-version case, is raised
                // through Error, logged and rethrown.
                OnError($"Не удалось зарегистрировать чек в ККТ АТОЛ: {e.Message}");
                _logger.Write(new {Message = "Can't register correction receipt", Exception = LoggerHelper.UnwindEx(e), e.StackTrace}, new[] { "warning", "atol-error" });
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, and its result is discarded.
                CheckDocumentClosed();
            }
        }

        public void PrintLastReceipt()
        {
            // Asks the device to print its last document again as a report.
            _atolDriver.Report(ReportType.LibfptrRtLastDocument);
        }

        public void PrintXReport()
        {
            _atolDriver.Report(ReportType.LibfptrRtX);
        }

        public void SetCashIncome(double sum)
        {
            // The sum is passed to the driver unchanged as a double; the same holds for
            // SetCashOutcome.
            _atolDriver.CashIncome(sum);
        }

        public void SetCashOutcome(double sum)
        {
            _atolDriver.CashOutcome(sum);
        }

        public bool CheckDocumentClosed()
        {
            return _atolDriver.CheckDocumentClosed();
        }

        public void SetEncashmentParameter(bool performEncashment)
        {
            _atolDriver.SetEncashmentParameter(performEncashment);
        }

        public double GetCashSumInCashDrawer()
        {
            return _atolDriver.GetCashSumInCashDrawer();
        }

        public void BeginNonFiscalDocument()
        {
            _atolDriver.BeginNonFiscalDocument();
        }

        public void FeedDocument(int count = 1)
        {
            // Each empty text line feeds the paper one line; a count of zero or less prints
            // nothing.
            for (var i = 0; i < count; i++)
            {
                _atolDriver.PrintText(new PrintTextParameters{Text = ""});
            }
        }

        private static ParameterAlignment GetParameterAlignment(PrintAlignment alignment)
        {
            switch (alignment)
            {
                case PrintAlignment.Left: return ParameterAlignment.LibfptrAlignmentLeft;
                case PrintAlignment.Right: return ParameterAlignment.LibfptrAlignmentRight;
                // Center and any unlisted alignment map to centre.
                default: return ParameterAlignment.LibfptrAlignmentCenter;
            }
        }

        public void PrintText(string text, PrintAlignment alignment = PrintAlignment.Center)
        {
            // Long text wraps at word boundaries rather than mid-word.
            _atolDriver.PrintText(new PrintTextParameters
            {
                Alignment = GetParameterAlignment(alignment),
                TextWrap = ParameterTextWrap.LibfptrTwWords,
                Text = text
            });
        }


        public void PrintCuttingLine()
        {
            // On Atol the separator is the device's stored cliche followed by one blank line, not
            // a drawn line.
            _atolDriver.PrintCliche();
            FeedDocument(1);
        }

        public void EndNonFiscalDocument()
        {
            _atolDriver.EndNonFiscalDocument();
        }

        public void BeginOrderInReceiptPart()
        {
            // An order section starts with one blank line; EndOrderInReceiptPart adds nothing on
            // this device.
            FeedDocument(1);
        }

        public void EndOrderInReceiptPart()
        {
            return;
        }

        public void PrintInternalPicture()
        {
            // Prints the image stored in device memory under the number given to the constructor.
            _atolDriver.PrintPictureByNumber(new PrintPictureByNumberParameters
            {
                PictureNumber = _pictureNumber,
                Alignment = ParameterAlignment.LibfptrAlignmentCenter
            });
        }

        public void PrintBarcodeImage(string barcode)
        {
            // Code 128 barcode with its value printed as readable text under it.
            _atolDriver.PrintBarcode(new PrintBarcodeParameters
            {
                Value = barcode,
                BarcodeType = BarcodeType.Code128,
                BarcodePrintText = true,
                Alignment = ParameterAlignment.LibfptrAlignmentCenter
            });
        }

        public void PrintQrCodeImage(string qrCode, int scale)
        {
            // The scale is passed through unchanged.
            _atolDriver.PrintBarcode(new PrintBarcodeParameters
            {
                Value = qrCode,
                BarcodeType = BarcodeType.Qr,
                Alignment = ParameterAlignment.LibfptrAlignmentCenter,
                Scale = scale
            });
        }

        /// <summary>
        /// Чекеры, которые проверяют устройтсво на правильность работы перед или в ходе работы с сервисом
        /// Касаются скорее Атола, поэтому разнесение на разные файлы не пошло бы
        /// Атол не позволит вам произвести фискализацию чека, пока не выполнит проверки
        /// [более того проверки в драйвере невозможно отключить]
        /// Но нам необходимо контролировать следующие кейсы:
        /// * открыт денежник
        /// * открыта крышка
        /// * служба работает, но касса отключена
        /// </summary>
        #region Atol service checkers
        private void ServiceStartupCheckers()
        {
            // All three states are read first, before any check can throw.
            var deviceStatus = _atolDriver.GetDeviceStatus();
            var fnInfo = _atolDriver.GetFnInfo();
            var ofdExchangeStatus = _atolDriver.GetOfdExchangeStatus();

            // Order matters: device faults throw first, so the later checks, the clock sync and
            // the receipt cancel are skipped whenever the hardware is not ready.
            DeviceStatusCheckers(deviceStatus); 
            FnErrorInfoCheckers(fnInfo); 
            FnWarningInfoCheckers(fnInfo); 
            OfdExchangeCheckers(ofdExchangeStatus);

            // Проверка актуальности времени в устройстве
            if (Math.Abs((deviceStatus.DeviceDateTime - DateTime.Now).TotalMinutes) > 1)
            {
                // Drift over one minute in either direction resets the device clock to this PC's
                // local time; for example, device 12:00:00 against PC 12:01:30 is 1.5 minutes and
                // triggers the reset.
                _atolDriver.SetDateTime(DateTime.Now);
            }

            // Если в конце сеанса не был закрыт чек - отменить
            if (deviceStatus.ReceiptType != ReceiptType.LibfptrRtClosed)
            {
                // A receipt left open by an interrupted earlier operation, such as a failed
                // PrintReceipt, is cancelled here.
                _atolDriver.CancelReceipt();
            }
        }

        /// <summary>
        /// Проверки, касающиеся аппаратной части ККТ - управление ошибками и кассой
        /// Все тригеры набора ниже неустранимы - и мы их проверяем
        /// </summary>
        /// <param name="deviceStatus">Состояние девайса</param>
        private static void DeviceStatusCheckers(DeviceStatus deviceStatus)
        {
            // Throws on the first failing condition only, so one call reports one fault; these
            // exceptions leave Initialize rather than going through Error.
            if (deviceStatus.IsCashDrawerOpened)
            {
                throw new Exception("Денежный ящик открыт");
            }

            if (!deviceStatus.IsPaperPresent)
            {
                throw new Exception("Отсутствует чековая лента");
            }

            if (deviceStatus.IsCoverOpened)
            {
                throw new Exception("Открыта крышка");
            }

            if (deviceStatus.IsPrinterConnectionLost)
            {
                throw new Exception("Потеряна связь с печатным аппаратом");
            }

            if (deviceStatus.IsPrinterError)
            {
                throw new Exception("Невосстановимая ошибка печатного аппарата");
            }

            if (deviceStatus.IsCutError)
            {
                throw new Exception("Ошибка отрезчика");
            }

            if (deviceStatus.IsPrinterOverheat)
            {
                throw new Exception("Перегрев печатного аппарата");
            }

            if (deviceStatus.IsDeviceBlocked)
            {
                throw new Exception("ККТ заблокирована из-за ошибок");
            }
        }

        /// <summary>
        /// Проверки, касающиеся ошибок фискального накопителя
        /// Неустранимые ошибки - бросить экспешн
        /// </summary>
        /// <param name="fnInfo">Состояние фискального накопителя</param>
        private void FnErrorInfoCheckers(FnInfo fnInfo)
        {
            // Fiscal storage that needs replacement or has a critical error stops start-up; an OFD
            // timeout is only reported.
            if (fnInfo.FnNeedReplacement)
            {
                throw new Exception("Требуется срочная замена ФН");
            }

            if (fnInfo.FnCriticalError)
            {
                throw new Exception("Критическая ошибка ФН");
            }

            if (fnInfo.FnOfdTimeout)
            {
                OnError("Превышено время ожидания ответа от ОФД");
            }
        }

        /// <summary>
        /// Проверки, касающиеся превентичвных замен ФН
        /// В случае если сервис отработан - поднять юзера
        /// </summary>
        /// <param name="fnInfo">Состояние фискального накопителя</param>
        private void FnWarningInfoCheckers(FnInfo fnInfo)
        {
            // Warnings only: both may be raised in one call, and neither stops start-up.
            if (fnInfo.FnExhausted)
            {
                OnError("До окончания срока действия ФН осталось меньше 30 дней");
            }

            if (fnInfo.FnMemoryOverflow)
            {
                OnError("Память ФН заполнена больше чем на 90%");
            }
        }

        /// <summary>
        /// Проверки обмена с ОФД
        /// В случае наличия неотправленных документов - поднять юзера
        /// </summary>
        /// <param name="ofdExchangeStatus">Статус переговоров с ОФД</param>
        private void OfdExchangeCheckers(OfdExchangeStatus ofdExchangeStatus)
        {
            // Any non-zero count raises one message containing the count and
            // UnsentDocumentDateTime.
            if (ofdExchangeStatus.UnsentDocumentsCount != 0 )
            {
                OnError("Имеются неотправленные в ОФД документы " +
                        $"({ofdExchangeStatus.UnsentDocumentsCount} штук начиная с {ofdExchangeStatus.UnsentDocumentDateTime} числа)");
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
            // With no subscribers attached, the message is silently dropped.
            Error?.Invoke(this, new ServiceErrorEventArgs(message));
        }

        /// <summary>
        /// Печатает текст чека эквайринг-терминала. Текст чека можно найти в результате транзакции.
        /// </summary>
        /// <param name="text">Текст</param>
        public void PrintPaymentTerminalReceipt(string text)
        {
            // The terminal's text is printed centred and word-wrapped through the same path as
            // PrintText.
            PrintText(text, PrintAlignment.Center);
        }
    }
}
