/*
 * Builds terminal services through PaymentTerminalServiceFactory as the agent does and runs pay,
 * refund and close-shift against them. Service starts a Mock receipt printer for slips unless told
 * not to, and points the terminal at a temporary driver folder whose pinpad.conf holds the given
 * setting. Printed reports what the Mock printer appended to its ribbon file while an action ran,
 * and the hub tests use it too. The cases cover truncation to two decimals, two slip copies per
 * operation, rollback when a slip cannot print, and result codes turned into exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Veltelix.Booking.PaymentTerminal;
using Veltelix.Booking.PaymentTerminal.Enums;
using Veltelix.Booking.PaymentTerminal.Models;
using Veltelix.Booking.ReceiptPrintingService;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Logger;
using Veltelix.SberbankPilotNtDriverAdapter;
using Xunit;

namespace Veltelix.Tests
{
    public class PaymentTerminalTests
    {
        private class NoLogger : ILogger { public void Write(object message, IEnumerable<string> tags) { } }

        internal static readonly ILogger Log = new NoLogger();
        private static readonly string Ribbon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mock-receipt-ribbon.txt");

        // As 002's Application does: the receipt service over the Mock printer, then the terminal service.
        private static IPaymentTerminalService Service(PaymentTerminalType type, bool printer = true, string pinpad = "Balance=1000000")
        {
            IReceiptPrintingService receipts = null;
            if (printer)
            {
                receipts = ReceiptPrintingServiceFactory.CreateReceiptPrintingService(ReceiptPrintingServiceType.Mock, new ReceiptPrintingParameters(), Log);
                receipts.StartService();
            }
            // The folder is named after the setting with non-word characters replaced, so
            // "Balance=1000000" gives pilot_nt-Balance_1000000 and null gives pilot_nt-none.
            // Services built with the same setting share one folder.
            string driver = Path.Combine(Path.GetTempPath(), "pilot_nt-" + Regex.Replace(pinpad ?? "none", @"\W", "_"));
            Directory.CreateDirectory(driver);
            // With a null setting no pinpad.conf is written, which the first Theory row expects to
            // read as a terminal that is not connected.
            if (pinpad != null) File.WriteAllText(Path.Combine(driver, "pinpad.conf"), pinpad);
            var service = PaymentTerminalServiceFactory.CreatePaymentTerminalService(type, new PaymentTerminalParameters
            {
                DriverFolderPath = driver,
                SberbankTerminalMode = SberbankTerminalMode.Single,
                PaymentTerminalSlipCount = 2
            }, receipts, Log);
            service.StartService();
            return service;
        }

        // What the Mock printer appended to its ribbon while the action ran.
        internal static string Printed(Action action)
        {
            // Offsets are in bytes because Cyrillic text takes more than one byte per character in
            // UTF-8. A missing ribbon counts as empty, but the action must leave one behind or
            // ReadAllBytes throws.
            long from = File.Exists(Ribbon) ? new FileInfo(Ribbon).Length : 0;
            action();
            byte[] ribbon = File.ReadAllBytes(Ribbon);
            return Encoding.UTF8.GetString(ribbon, (int)from, ribbon.Length - (int)from);
        }

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void PayRefundCloseShift_PrintSlipsAndTruncateToMinorUnits()
        {
            using (var service = Service(PaymentTerminalType.Sberbank))
            {
                // Closing first starts fresh totals, so the report at the end counts only this
                // payment.
                service.CloseShift();
                PayResponse pay = null;
                string slips = Printed(() => pay = service.Pay(new PayRequest { Amount = 12.345m }));
                // 12.345 comes back as 12.34.
                Assert.Equal(12.34m, pay.Amount);
                // A slip count of 2 prints two copies of each slip, hence two RRN lines and two
                // sum lines.
                Assert.Equal(2, Count(slips, "RRN: " + pay.Rrn));
                Assert.Equal(2, Count(slips, "СУММА: 12.34"));

                // 12.349 also becomes 12.34, which shows the amount is cut to two decimals rather
                // than rounded; rounding would give 12.35.
                slips = Printed(() => Assert.Equal(12.34m, service.Refund(new RefundRequest { Amount = 12.349m, Rrn = pay.Rrn }).Amount));
                Assert.Equal(2, Count(slips, "RRN: " + pay.Rrn));

                slips = Printed(service.CloseShift);
                Assert.Equal(1, Count(slips, "ОПЛАТ: 1 НА 12.34"));
            }
        }

        [Fact]
        public void MockTerminal_PayReturnsRequestedAmount()
        {
            using (var service = Service(PaymentTerminalType.Mock))
            {
                var pay = service.Pay(new PayRequest { Amount = 10.5m });
                Assert.Equal(10.5m, pay.Amount);
                // The Mock terminal echoes the amount and returns a fixed RRN.
                Assert.Equal("000000000000", pay.Rrn);
            }
        }

        [Fact]
        public void Sberbank_SlipThatFailsToPrint_RollsPurchaseBack()
        {
            // Both services use the default pinpad setting and so the same driver folder. The one
            // without a printer cannot print its slip, and the other's close-shift report then
            // shows no payment, so the purchase was reversed.
            using (var service = Service(PaymentTerminalType.Sberbank))
            using (var noPrinter = Service(PaymentTerminalType.Sberbank, printer: false))
            {
                service.CloseShift();
                var ex = Assert.Throws<Exception>(() => noPrinter.Pay(new PayRequest { Amount = 56.78m }));
                Assert.Equal("При печати банковского чека возникла ошибка", ex.Message);
                Assert.Contains("ОПЛАТ: 0 НА 0.00", Printed(service.CloseShift));
            }
        }

        [Fact]
        public void DualConnector_RefusalThrowsTerminalTextOrDefault()
        {
            using (var service = Service(PaymentTerminalType.DualConnector))
            {
                // An amount of 0.001 is refused, and with no text from the terminal the exception
                // carries the default message.
                Assert.Equal("При работе с банковским терминалом произошла ошибка",
                    Assert.Throws<Exception>(() => service.Pay(new PayRequest { Amount = 0.001m })).Message);
            }
        }

        /// <summary>
        /// No pinpad.conf gives 99, and a balance too low for 12.34 gives 4451 with the terminal's
        /// text. Refunding an unknown RRN gives 1 with the default text plus the code. The last
        /// row's setting lets the payment pass, marked by code 0.
        /// </summary>
        [Theory]
        [InlineData(null, null, 99, "Терминал не подключен")]
        [InlineData("Balance=1000", null, 4451, "Недостаточно средств. Код ошибки: 4451")]
        [InlineData("Balance=1000000", "000000000001", 1, "При работе с банковским терминалом произошла ошибка. Код ошибки: 1")]
        [InlineData("Spasibo=300", null, 0, null)]
        public void Sberbank_ResultCodeBecomesAdapterException_SpasiboPasses(string pinpad, string refundRrn, int code, string message)
        {
            // Record.Exception catches a failure from building the service, from the operation or
            // from disposal alike.
            var ex = Record.Exception(() =>
            {
                using (var service = Service(PaymentTerminalType.Sberbank, pinpad: pinpad))
                {
                    if (refundRrn != null)
                        service.Refund(new RefundRequest { Amount = 12.34m, Rrn = refundRrn });
                    else
                        Assert.Equal(12.34m, service.Pay(new PayRequest { Amount = 12.34m }).Amount);
                }
            });
            if (code == 0)
            {
                Assert.Null(ex);
                return;
            }
            var adapterException = Assert.IsType<PilotNtDriverAdapterException>(ex);
            Assert.Equal(code, adapterException.ResultCode);
            // StartsWith, so text after the expected message does not fail the row.
            Assert.StartsWith(message, adapterException.Message);
        }
    }
}
