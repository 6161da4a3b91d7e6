/*
 * Forwards operator login, shift, receipt, report and cash-movement commands to
 * Application.Instance.ReceiptPrintingService. Each command that takes a model first runs a
 * matching FluentValidation validator. If the model is invalid, the command logs a "warn" entry
 * tagged "receipt-service", reports a fixed message through the service's OnServiceError, and
 * returns without calling the service. For a valid model, or a command with no model, the command
 * logs an "info" entry with the same tag and then forwards. Apart from GetOperatorSessionInfo, no
 * command returns anything to its caller.
 */
using FluentValidation;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Booking.ReceiptPrintingService.Validators;

namespace Veltelix.Booking.AgentService.Controllers
{
    public static class ReceiptPrintingController
    {
        /// <summary>
        /// Forwards only; nothing is validated or logged here.
        /// </summary>
        public static void StartService()
        {
            Application.Instance.ReceiptPrintingService.StartService();
        }

        public static void OperatorLogin(OperatorLoginModel model)
        {
            // A new validator is built on every call, and it is the only check before the service
            // is called.
            var validator = new OperatorLoginModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid)
            {
                // The log entry holds the whole model as received. The individual validation
                // failures in result are not logged.
                Application.Instance.Logger.Write(new
                {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                // The args are built with a null constructor argument and only Message set, so the
                // receiver gets the fixed text and no details of which field failed.
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                // Returning here means the service is never called with a model that failed
                // validation.
                return;
            }
            Application.Instance.Logger.Write(new
            {
                msg = nameof(OperatorLogin),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.OperatorLogin(model);
        }

        /// <summary>
        /// Returns the service's model as is, with no logging.
        /// </summary>
        public static OperatorSessionInfoModel GetOperatorSessionInfo()
        {
            return Application.Instance.ReceiptPrintingService.GetOperatorSessionInfo();
        }

        /// <summary>
        /// There is no model, so there is nothing to validate; the command is logged and forwarded.
        /// </summary>
        public static void OpenShift()
        {
            Application.Instance.Logger.Write(new
            {
                msg = nameof(OpenShift)
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.OpenShift();
        }

        /// <summary>
        /// The model is logged and forwarded with no validator, unlike the receipt and cash
        /// commands.
        /// </summary>
        public static void CloseShift(CloseShiftModel model)
        {
            Application.Instance.Logger.Write(new
            {
                msg = nameof(CloseShift),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.CloseShift(model);
        }

        public static void PrintSellReceipt(OrderReceiptModel model)
        {
            // Same check-log-forward sequence as OperatorLogin, using OrderReceiptModelValidator.
            var validator = new OrderReceiptModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid)
            {
                Application.Instance.Logger.Write(new
                {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new
            {
                msg = nameof(PrintSellReceipt),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.PrintSellReceipt(model);
        }

        public static void PrintReturnReceipt(OrderReceiptModel model)
        {
            // Return receipts are checked with the same validator as sell receipts.
            var validator = new OrderReceiptModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid)
            {
                Application.Instance.Logger.Write(new
                {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new
            {
                msg = nameof(PrintReturnReceipt),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.PrintReturnReceipt(model);
        }

        public static void PrintSellCorrectionReceipt(SellCorrectionReceiptModel model)
        {
            // Correction receipts have their own model type and validator, but follow the same
            // sequence.
            var validator = new SellCorrectionReceiptModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid)
            {
                Application.Instance.Logger.Write(new
                {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new
            {
                msg = nameof(PrintSellCorrectionReceipt),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.PrintSellCorrectionReceipt(model);
        }

        public static void PrintLastReceipt(OrderReceiptModel model)
        {
            // PrintLastReceipt also takes and validates a full OrderReceiptModel before forwarding
            // it.
            var validator = new OrderReceiptModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid) {
                Application.Instance.Logger.Write(new {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new {
                msg = nameof(PrintLastReceipt),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.PrintLastReceipt(model);
        }

        /// <summary>
        /// Takes no input, so it only logs and forwards.
        /// </summary>
        public static void PrintXReport()
        {
            Application.Instance.Logger.Write(new {
                msg = nameof(PrintXReport)
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.PrintXReport();
        }

        public static void SetCashIncome(CashSumModel model)
        {
            // CashSumModelValidator checks the whole model, but only model.Sum reaches the
            // service.
            var validator = new CashSumModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid) {
                Application.Instance.Logger.Write(new {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new {
                msg = nameof(SetCashIncome),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.SetCashIncome(model.Sum);
        }

        /// <summary>
        /// Mirror of SetCashIncome, ending in SetCashOutcome instead.
        /// </summary>
        public static void SetCashOutcome(CashSumModel model)
        {
            var validator = new CashSumModelValidator();
            var result = validator.Validate(model);
            if (!result.IsValid) {
                Application.Instance.Logger.Write(new {
                    msg = $"Invalid model for {nameof(OperatorLogin)}",
                    model = model
                }, new[] { "warn", "receipt-service" });
                Application.Instance.ReceiptPrintingService.OnServiceError(
                    new ServiceErrorEventArgs(null)
                    {
                        Message = "Указаны невалидные параметры для операции",
                    });
                return;
            }
            Application.Instance.Logger.Write(new {
                msg = nameof(SetCashOutcome),
                model = model
            }, new[] { "info", "receipt-service" });
            Application.Instance.ReceiptPrintingService.SetCashOutcome(model.Sum);
        }
    }
}
