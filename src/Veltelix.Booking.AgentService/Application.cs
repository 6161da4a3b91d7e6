/*
 * Holds one process-wide instance that builds the agent's shared services at startup: loggers, an
 * HTTP client with a cookie store, the ticket rendering queue, the printer dictionary, the
 * printing services, and an optional receipt printer and payment terminal configured from app
 * settings. The constructor writes a system information file and connects print events to
 * StateSynchronizationController handlers. It also schedules a self-diagnosis for 15 seconds later
 * and starts a background upload of packed logs, which waits until a token is set.
 * SetTokenForLogsDelivery stores the cookies that this upload sends. The Run and Stop methods
 * start and dispose the optional services, and CancelPrinting empties the dictionary and queue
 * that the printing services share.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Veltelix.Booking.AgentService.Controllers;
using Veltelix.Booking.AgentService.Exceptions;
using Veltelix.Booking.AgentService.Helpers;
using Veltelix.Booking.AgentService.Logging;
using Veltelix.Booking.AgentService.Models;
using Veltelix.Booking.Core;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Helpers;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.VeltelixApi;
using Veltelix.Booking.Core.Services;
using Veltelix.Booking.PaymentTerminal;
using Veltelix.Booking.PaymentTerminal.Enums;
using Veltelix.Booking.ReceiptPrintingService;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Logger;

namespace Veltelix.Booking.AgentService
{
    public sealed class Application
    {
        /// <summary>
        /// Shared with _httpClient's handler, so cookies set by SetTokenForLogsDelivery go out with
        /// the log upload.
        /// </summary>
        private readonly CookieContainer _cookieContainer;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Used only when the PaymentTerminalSlipCount setting is absent; it is then parsed the
        /// same way a configured value would be.
        /// </summary>
        private const string DefaultPaymentTerminalSlipCount = "2";

        /// <summary>
        /// Built by the static initializer, so any configuration exception thrown by the
        /// constructor surfaces as a TypeInitializationException on first use of the type.
        /// </summary>
        public static Application Instance { get; } = new Application();

        public ILogger Logger { get; }

        public PrintingService PrintService { get; }

        /// <summary>
        /// Null when receipt printing is disabled in settings; members here use null-conditional
        /// access on it.
        /// </summary>
        public IReceiptPrintingService ReceiptPrintingService { get; private set; }

        public IPaymentTerminalService PaymentTerminalService { get; private set; }

        public TicketPrintingQueueService TicketPrintingQueueService { get; }

        public TicketRenderingConcurrentQueue TicketRenderingQueue { get; }

        public ConcurrentDictionary<string, ITicketPrinter> TicketPrintingDictionary { get; }

        public VeltelixBsoClient VeltelixClient { get; }

        private Application()
        {
            // Each message goes to both the console and the file logger; PackAndSendLogsAsync
            // casts back to CombinedLogger to pack the files.
            Logger = new CombinedLogger(new ILogger[] { new SystemConsoleLogger(), new FileLogger() });

            _cookieContainer = new CookieContainer();
            _httpClient = new HttpClient(new HttpClientHandler() { CookieContainer = _cookieContainer, UseCookies = true });

            GeatherSystemInformation();

            TicketRenderingQueue = new TicketRenderingConcurrentQueue();
            VeltelixClient = new VeltelixBsoClient();

            TicketPrintingDictionary = new ConcurrentDictionary<string, ITicketPrinter>();

            // PrintingService and TicketPrintingQueueService share the same dictionary and queue,
            // which is why CancelPrinting can clear both from here.
            PrintService = new PrintingService(Logger, TicketPrintingDictionary, TicketRenderingQueue, PrintingController.GetSelectedPrinter(), VeltelixClient);
            TicketPrintingQueueService = new TicketPrintingQueueService(Logger, TicketPrintingDictionary, PrintService);

            // The receipt service must be set up first, because the payment terminal factory is
            // given ReceiptPrintingService, which may be null.
            SetUpReceiptPrintingService();
            SetUpPaymentTerminalService();

            PrintService.PrintError += StateSynchronizationController.OnPrintError;
            PrintService.PrintStateChanged += StateSynchronizationController.OnPrintStateChanged;
            PrintService.PrintComplete += StateSynchronizationController.OnPrintComplete;
            PrintService.ReachedFinalBso += StateSynchronizationController.OnReachedFinalBso;

            // Fire-and-forget: the diagnosis runs on a continuation 15 seconds after construction,
            // and no caller observes its exceptions.
            Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(t => { SelfDiagnosis(); });
            // Not awaited; it runs in the background until the token is set and one upload attempt
            // finishes.
            Task.Run(PackAndSendLogsAsync);
        }

        /// <summary>
        /// Waits until the token is set, then packs the local logs and sends the archive.
        /// </summary>
        private async Task PackAndSendLogsAsync()
        {
            // Polls once a minute; if the token is never set, the loop never ends and no logs are
            // sent.
            while (PrintingController.TokenIsset == false)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
            }

            // Logger is always assigned a CombinedLogger in the constructor, so this cast succeeds
            // here.
            var commonLogger = Logger as CombinedLogger ?? throw new Exception("CombinedLogger casting exception");
            string zipFileName = commonLogger.LockAndPackLogs();

            // An empty or null name means packing failed, so there is no archive to send or
            // delete.
            if (string.IsNullOrEmpty(zipFileName))
            {
                Logger.WriteMessage("Unable to pack logs");

                return;
            }

            try
            {
                // Disposing the content also closes the file stream, so the handle is released
                // before finally deletes the archive.
                using (var fileStreamContent = new StreamContent(File.OpenRead(zipFileName)))
                using (var formData = new MultipartFormDataContent())
                {
                    formData.Add(fileStreamContent, "file", zipFileName);

                    // The request relies on the cookies placed in _cookieContainer by
                    // SetTokenForLogsDelivery.
                    HttpResponseMessage response = await _httpClient.PostAsync(UrlHelper.ToAbsoluteUrl("/logs/booking/zip"), formData);
                    // A non-success status throws and is handled by the catch below, just like a
                    // network failure.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch
            {
                Logger.WriteMessage("Unable to send logs");
            }
            finally
            {
                try
                {
                    // The archive is deleted whether or not the upload succeeded, and errors from
                    // deleting it are ignored.
                    File.Delete(zipFileName);
                }
                catch { }
            }
        }

        private void SelfDiagnosis()
        {
            Logger.WriteMessage("Performing startup self diagnosis...");
            SelfCheckModel check = SelfDiagnosisController.InitSelfCheck();
            // Anything other than Valid == true is reported as finished with errors.
            Logger.WriteMessage($"Self-diagnosis finished {(check.Valid == true ? "successfully" : "with errors")}");
        }

        private void GeatherSystemInformation()
        {
            var systemInfomationHelper = new SystemInfomationHelper(Logger);
            var systemInfo = new StringBuilder();
            systemInfo.AppendLine($"Booking Agent Version: {systemInfomationHelper.BookingAgentVersion}");
            systemInfo.AppendLine(systemInfomationHelper.GetSystemInfo());
            systemInfo.AppendLine("Installed browsers:");
            systemInfo.AppendLine($".Net Framework version: {systemInfomationHelper.DotNetFrameworkVersion}");
            systemInfo.AppendLine(systemInfomationHelper.GetDotNetCoreVersion());

            // Relative path, resolved against the process's current working directory.
            string systemInformationDocumentFilename = Path.Combine("log", "system-info.txt");
            // Creates the log folder if it is missing and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(systemInformationDocumentFilename));

            // Overwrites the file from the previous start, and an IO failure here aborts
            // construction.
            File.WriteAllText(systemInformationDocumentFilename, systemInfo.ToString());
        }

        public void SetTokenForLogsDelivery(string token)
        {
            // The token is a cookie header string, while SetCookies expects comma-separated
            // cookies; for example, "a=1; b=2" becomes "a=1,b=2", giving two cookies for the base
            // URL.
            _cookieContainer.SetCookies(new Uri(UrlHelper.GetBaseUrl(), UriKind.Absolute), token.Replace("; ", ","));
        }

        private void SetUpReceiptPrintingService()
        {
            // bool.Parse throws when the setting is missing or is not a boolean, so this key is
            // mandatory.
            bool receiptPrintingServiceEnabled = bool.Parse(ConfigurationManager.AppSettings["ReceiptPrintingServiceEnabled"]);
            if (!receiptPrintingServiceEnabled)
            {
                ReceiptPrintingService = null;
                return;
            }

            string receiptDriverComPort = ConfigurationManager.AppSettings["ReceiptDriverComPort"];
            string receiptPrintingServiceTypeString = ConfigurationManager.AppSettings["ReceiptPrintingServiceType"];
            // Case-insensitive; Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse(receiptPrintingServiceTypeString, ignoreCase: true, out ReceiptPrintingServiceType receiptPrintingServiceType))
            {
                throw new InvalidConfigurationException($"Invalid ReceiptPrintingServiceType: {receiptPrintingServiceTypeString}");
            }

            bool printPictureOnTicket = bool.Parse(ConfigurationManager.AppSettings["ReceiptPrintPictureOnTicket"]);
            string atolPictureNumberString = ConfigurationManager.AppSettings["ReceiptPictureNumber"];
            // The picture number is parsed only when pictures are printed; otherwise it stays null
            // and the setting may be absent.
            int? atolPictureNumber = printPictureOnTicket ? int.Parse(atolPictureNumberString) : (int?)null;
            var receiptPrintingParameters = new ReceiptPrintingParameters
            {
                ReceiptPrinterComPort = receiptDriverComPort,
                AtolPictureNumber = atolPictureNumber,
            };

            ReceiptPrintingService = ReceiptPrintingServiceFactory.CreateReceiptPrintingService(receiptPrintingServiceType, receiptPrintingParameters, Logger);
            // This handler is detached again in StopReceiptPrintingService.
            ReceiptPrintingService.ReceiptServiceError += StateSynchronizationController.OnPrintReceiptError;

            bool printEventHeader = bool.Parse(ConfigurationManager.AppSettings["ReceiptPrintEventHeader"]);

            bool printTickets = bool.Parse(ConfigurationManager.AppSettings["ReceiptPrintTickets"]);
            bool printBarcodesOnTicket = bool.Parse(ConfigurationManager.AppSettings["ReceiptPrintBarcodesOnTicket"]);
            int qrCodeScale = int.Parse(ConfigurationManager.AppSettings["ReceiptQrCodeScale"]);

            string receiptItemType = ConfigurationManager.AppSettings["ReceiptItemType"];
            // Unlike the other flags, this one is optional: a missing or invalid value leaves
            // printTicketPrice false.
            bool.TryParse(ConfigurationManager.AppSettings["ReceiptPrintTicketPrice"], out bool printTicketPrice);

            var printingParameters = new PrintingParameters
            {
                PrintEventHeader = printEventHeader,
                PrintTickets = printTickets,
                PrintBarcodeOnTicket = printBarcodesOnTicket,
                QrCodeScale = qrCodeScale,
                PrintPictureOnTicket = printPictureOnTicket,
                PictureNumber = atolPictureNumber,
                ReceiptItemType = receiptItemType,
                PrintTicketPrice = printTicketPrice
            };

            // The ticket layout options are applied only after the service has been created.
            ReceiptPrintingService.SetUpReceiptPrintingParameters(printingParameters);
        }

        private void SetUpPaymentTerminalService()
        {
            bool paymentTerminalServiceEnabled = bool.Parse(ConfigurationManager.AppSettings["PaymentTerminalServiceEnabled"]);
            if (!paymentTerminalServiceEnabled)
            {
                PaymentTerminalService = null;
                return;
            }

            string paymentTerminalTypeString = ConfigurationManager.AppSettings["PaymentTerminalType"];
            if (!Enum.TryParse(paymentTerminalTypeString, ignoreCase: true, out PaymentTerminalType paymentTerminalType))
            {
                throw new InvalidConfigurationException($"Invalid PaymentTerminalType: {paymentTerminalTypeString}");
            }

            string slipCount = ConfigurationManager.AppSettings["PaymentTerminalSlipCount"];
            // Example: an absent setting falls back to "2", giving 2, while "abc" throws.
            if (!int.TryParse(slipCount ?? DefaultPaymentTerminalSlipCount, out int paymentTerminalSlipCount))
            {
                throw new InvalidConfigurationException($"Invalid PaymentTerminalSlipCount: {slipCount}");
            }

            var paymentTerminalParameters = new PaymentTerminalParameters
            {
                DriverFolderPath = ConfigurationManager.AppSettings["PaymentTerminalDriverFolderPath"],
                PaymentTerminalSlipCount = paymentTerminalSlipCount,
            };

            // Only the Sberbank terminal reads the extra mode and department settings.
            if (paymentTerminalType == PaymentTerminalType.Sberbank)
            {
                SetSberbankTerminalParameters(ref paymentTerminalParameters);
            }

            // The factory receives ReceiptPrintingService as it is, which is null when receipt
            // printing is disabled.
            PaymentTerminalService = PaymentTerminalServiceFactory.CreatePaymentTerminalService(paymentTerminalType, paymentTerminalParameters, ReceiptPrintingService, Logger);
        }

        public string SchemeSharingAgentAgentStatus
        {
            // Always returns RUNNING and does not inspect any service.
            get { return "RUNNING"; }
        }

        public void RunReceiptPrintingService()
        {
            try
            {
                // Does nothing when the service is disabled; start failures are logged and
                // swallowed, unlike those of the payment terminal.
                ReceiptPrintingService?.StartService();
            }
            catch (Exception ex)
            {
                Logger.Write(new { Message = "Can't start Atol printing service: " + ex.Message });
            }
        }

        public void RunPaymentTerminalService()
        {
            try
            {
                PaymentTerminalService?.StartService();
            }
            catch (Exception ex)
            {
                Logger.Write(new { Message = $"Can't start {PaymentTerminalService}: " + ex.Message });
                // Rethrown after logging, so the caller sees that the terminal failed to start.
                throw;
            }
        }

        public ReceiptPrintingServiceStatus ReceiptPrintingServiceStatus
        {
            get
            {
                // Reports NotInitialized when receipt printing is disabled.
                return Instance.ReceiptPrintingService?.ServiceStatus ?? ReceiptPrintingServiceStatus.NotInitialized;
            }
        }

        public void StopReceiptPrintingService()
        {
            if (ReceiptPrintingService == null)
                return;

            // The handler is detached before any disposal, so no further receipt errors reach the
            // state controller.
            ReceiptPrintingService.ReceiptServiceError -= StateSynchronizationController.OnPrintReceiptError;
            // Dispose is only called when the service reports Running; in any other state the event
            // handler is detached but the instance is left as it is.
            if (ReceiptPrintingServiceStatus == ReceiptPrintingServiceStatus.Running)
            {
                (ReceiptPrintingService as IDisposable)?.Dispose();
            }
        }

        public void StopPaymentTerminalService()
        {
            if (PaymentTerminalService == null)
                return;

            // Nothing is detached here, because no event handler is attached to the terminal
            // service.
            PaymentTerminalService?.Dispose();
        }

        public void CancelPrinting()
        {
            Logger.Write(new { Message = "cancelPrinting" });

            // Removes the printers shared with PrintService and TicketPrintingQueueService.
            TicketPrintingDictionary.Clear();

            Logger.Write(new { Message = $"start removing {TicketRenderingQueue.Count} from _ticketRenderingQueue" });

            // The loop checks Count again on each pass, so items added while it runs are also
            // removed; a failed TryDequeue is logged and the loop tries again.
            while (TicketRenderingQueue.Count > 0)
            {
                if (TicketRenderingQueue.TryDequeue(out var element))
                {
                    Logger.Write(new { TicketNumber = element.Ticket.Number });
                }
                else
                {
                    Logger.Write(new { Message = "can't remove cancel ticket from _ticketRenderingQueue" });
                }
            }
        }

        /// <summary>
        /// Mode is always read; the two department numbers are only read and checked in
        /// BindDepartmentSelection mode, where each must be an integer.
        /// </summary>
        private void SetSberbankTerminalParameters(ref PaymentTerminalParameters paymentTerminalParameters)
        {
            string sberbankTerminalModeString = ConfigurationManager.AppSettings["SberbankTerminalMode"];
            if (!Enum.TryParse(ConfigurationManager.AppSettings["SberbankTerminalMode"], ignoreCase: true, out SberbankTerminalMode sberbankTerminalMode))
            {
                throw new InvalidConfigurationException($"Invalid SberbankTerminalMode: {sberbankTerminalModeString}");
            }

            paymentTerminalParameters.SberbankTerminalMode = sberbankTerminalMode;
            // In any other mode, the two department fields are left untouched.
            if (sberbankTerminalMode != SberbankTerminalMode.BindDepartmentSelection)
                return;

            string sberbankBookingCardDepartmentString = ConfigurationManager.AppSettings["SberbankBookingCardDepartment"];
            if (!int.TryParse(sberbankBookingCardDepartmentString, out int sberbankBookingCardDepartment))
            {
                throw new InvalidConfigurationException($"Invalid SberbankBookingCardDepartment: {sberbankBookingCardDepartmentString}");
            }

            // Assigned before the second setting is checked, so a bad Pushkin value throws after
            // this field has already been set.
            paymentTerminalParameters.SberbankBookingCardDepartment = sberbankBookingCardDepartment;
            string sberbankBookingPushkinCardDepartmentString = ConfigurationManager.AppSettings["SberbankBookingPushkinCardDepartment"];
            if (!int.TryParse(sberbankBookingPushkinCardDepartmentString, out int sberbankBookingPushkinCardDepartment))
            {
                throw new InvalidConfigurationException($"Invalid SberbankBookingPushkinCardDepartment: {sberbankBookingPushkinCardDepartmentString}");
            }

            paymentTerminalParameters.SberbankBookingPushkinCardDepartment = sberbankBookingPushkinCardDepartment;
        }
    }
}
