/*
 * Declares the service-level contract for fiscal printing: a status, an error event with a method
 * that raises it, operator and shift handling, receipts, reports and cash movements. Its methods
 * take request models, while IReceiptPrinter takes plain arguments.
 */
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using System;

namespace Veltelix.Booking.ReceiptPrintingService
{
    public interface IReceiptPrintingService
    {
        ReceiptPrintingServiceStatus ServiceStatus { get; }

        event EventHandler<ServiceErrorEventArgs> ReceiptServiceError;
        void OnServiceError(ServiceErrorEventArgs e);
        void StartService();

        //***OperatorMethods:
        OperatorSessionInfoModel GetOperatorSessionInfo();
        void OperatorLogin(OperatorLoginModel model);
        void OpenShift();
        void CloseShift(CloseShiftModel model);

        //***Printing methods:
        void PrintSellReceipt(OrderReceiptModel model);
        void PrintReturnReceipt(OrderReceiptModel model);
        void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model);
        /// <summary>
        /// Unlike IReceiptPrinter.PrintLastReceipt, which takes nothing, this method receives an
        /// order model.
        /// </summary>
        void PrintLastReceipt(OrderReceiptModel model);
        void PrintPaymentTerminalReceipt(string text);
        void PrintXReport();
        void SetCashIncome(double sum);
        void SetCashOutcome(double sum);
        /// <summary>
        /// PrintingParameters carries ReceiptItemType, the string that IReceiptPrinter's sell and
        /// return methods take as an argument.
        /// </summary>
        void SetUpReceiptPrintingParameters(PrintingParameters printingParameters);
    }
}
