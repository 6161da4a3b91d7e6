/*
 * Stands in for a receipt printer without any device: every operation writes one line to the
 * console, and the only state kept is the shift flag and its opening time. OpenShift sets both,
 * CloseShift clears both, and GetOperatorSessionInfo reports them alongside fixed cash figures. No
 * method checks the service status or whether a shift is open, so calls succeed in any order.
 */
using System;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.ReceiptPrintingService.Services
{
    public class MockPrintingService : IReceiptPrintingService
    {
        private bool _shiftIsOpened;
        private DateTime? _shiftOpeningTime;

        private PrintingParameters _printingParameters;

        public ReceiptPrintingServiceStatus ServiceStatus { get; private set; }

        public event EventHandler<ServiceErrorEventArgs> ReceiptServiceError;

        /// <summary>
        /// Starts Enabled with a closed shift; StartService is the only other place the status
        /// changes, and it moves it to Running.
        /// </summary>
        public MockPrintingService()
        {
            _shiftIsOpened = false;
            _shiftOpeningTime = null;
            ServiceStatus = ReceiptPrintingServiceStatus.Enabled;
        }

        public void SetUpReceiptPrintingParameters(PrintingParameters printingParameters)
        {
            _printingParameters = printingParameters;
        }

        public void StartService()
        {
            ServiceStatus = ReceiptPrintingServiceStatus.Running;
            Console.WriteLine("Starting printing service");
        }

        public OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            // CashAmount and CashLimit are constants here, so SetCashIncome and SetCashOutcome,
            // which only log, never change what this reports.
            return new OperatorSessionInfoModel {ShiftIsOpened = _shiftIsOpened, CashAmount = 42, CashLimit = 100500, ShiftOpeningTime = _shiftOpeningTime};
        }

        public void OperatorLogin(OperatorLoginModel model)
        {
            Console.WriteLine("Login operator");
        }

        public void OpenShift()
        {
            _shiftIsOpened = true;
            // The opening time comes from the local clock and is reported until CloseShift resets
            // it to null.
            _shiftOpeningTime = DateTime.Now;
            Console.WriteLine("Opening shift");
        }

        public void CloseShift(CloseShiftModel model)
        {
            _shiftIsOpened = false;
            _shiftOpeningTime = null;
            Console.WriteLine("Closing shift");
        }

        public void PrintSellReceipt(OrderReceiptModel model)
        {
            Console.WriteLine("Printing sell receipt");
        }

        public void PrintReturnReceipt(OrderReceiptModel model)
        {
            Console.WriteLine("Printing return receipt");
        }

        public void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            Console.WriteLine("Print sell correction receipt");
        }

        public void PrintLastReceipt(OrderReceiptModel model)
        {
            Console.WriteLine("Printing last receipt");
        }

        public void PrintPaymentTerminalReceipt(string text)
        {
            Console.WriteLine("Printing payment terminal receipt");
        }

        public void PrintXReport()
        {
            Console.WriteLine("Printing x report");
        }

        public void SetCashIncome(double sum)
        {
            Console.WriteLine("Setting cash income");
        }

        public void SetCashOutcome(double sum)
        {
            Console.WriteLine("Setting cash outcome");
        }

        public void OnServiceError(ServiceErrorEventArgs e)
        {
            // The null-conditional invoke makes this a no-op when nothing is subscribed.
            ReceiptServiceError?.Invoke(this, e);
        }
    }
}
