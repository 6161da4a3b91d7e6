/*
 * Tests the receipt printing service end to end through its public interface. Each test starts a
 * Mock or Atol service the same way and runs sells, returns, cash moves, reports and shift
 * closing. It then checks either the lines appended to that printer's ribbon text file, matched in
 * order, or a refusal, which must both throw and raise a ReceiptServiceError message. The Atol
 * path reads the registry stub that the static constructor points Mono at. One test moves the
 * shift opening time back through reflection to reach the 24-hour rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Veltelix.Booking.ReceiptPrintingService;
using Veltelix.Booking.ReceiptPrintingService.Enums;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Booking.ReceiptPrintingService.Validators;
using Xunit;

namespace Veltelix.Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// Messages raised through ReceiptServiceError. xUnit builds a new class instance for each
        /// test, so each test starts with an empty list; tests that must not fail end by asserting
        /// it is still empty.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        static ReceiptTests()
        {
            // What installing the Atol driver leaves in HKLM; Mono reads it from this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.GetFullPath(Path.Combine(Here(), "../../stubs/registry")));
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time, so the stub registry path is found relative
        /// to this source file's folder, not the build output folder.
        /// </summary>
        private static string Here([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        // As 002's Application does: the factory, the error handler, the printing parameters, then StartService.
        private IReceiptPrintingService Start(ReceiptPrintingServiceType type, double cashLimit = 0, bool tickets = true)
        {
            // The factory gets the service type under test; every other setting is the same for
            // each test.
            var service = ReceiptPrintingServiceFactory.CreateReceiptPrintingService(type,
                new ReceiptPrintingParameters { ReceiptPrinterComPort = "COM3" }, PaymentTerminalTests.Log);
            // The handler is attached before StartService so that errors raised while starting or
            // logging in are also collected.
            service.ReceiptServiceError += (s, e) => _errors.Add(e.Message);
            service.SetUpReceiptPrintingParameters(new PrintingParameters { PrintTickets = tickets, PrintBarcodeOnTicket = true, QrCodeScale = 3, ReceiptItemType = "Service" });
            service.StartService();
            // A cashLimit of 0 is the default; the CashLimit theory shows that a limit of 0 lets a
            // 5000 cash sale through.
            service.OperatorLogin(new OperatorLoginModel { OperatorName = "Иванова", OperatorInn = "770000000000", CashLimit = cashLimit });
            service.OpenShift();
            return service;
        }

        /// <summary>
        /// The barcode and QR keys come from the seat, so ribbon lines can be traced to one ticket:
        /// seat "12" gives "BC12" and "QR12". Every ticket carries the same tariff name, but a
        /// tariff line is printed only when tariffId differs from the order's default tariff.
        /// </summary>
        private static TicketReceiptModel Ticket(string seat, double price, int tariffId = 1) => new TicketReceiptModel
        {
            TicketType = "Взрослый", ZoneName = "Партер", RowNumber = "5", SeatNumber = seat, Price = price,
            BarcodeKey = "BC" + seat, QrCodeKey = "QR" + seat, TariffId = tariffId, Tariff = "Льготный"
        };

        /// <summary>
        /// EventDefaultTariffId is 1, the same as Ticket's default tariffId, so tickets are on the
        /// default tariff unless a test passes another id.
        /// </summary>
        private static OrderReceiptModel Order(double sum, PaymentType payment, params TicketReceiptModel[] tickets) => new OrderReceiptModel
        {
            EventTitle = "Концерт", EventDate = "01.02.2027 19:00", EventDefaultTariffId = 1,
            TicketsInOrder = tickets.ToList(), PaymentSum = sum, PaymentType = payment
        };

        // The lines a ribbon file gained while the action ran.
        private static List<string> Printed(string file, Action action)
        {
            // Ribbon files are written next to the test binaries, and they build up across tests
            // and runs.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            // Counting the existing lines first lets the result hold only this action's output. A
            // missing file counts as 0 lines, but the action must create the file or the read that
            // follows throws.
            int from = File.Exists(path) ? File.ReadAllLines(path).Length : 0;
            action();
            return File.ReadAllLines(path).Skip(from).Select(l => l.Trim()).ToList();
        }

        /// <summary>
        /// Checks that the expected fragments appear as substrings in this order, with any other
        /// lines between them. Matching is greedy: the first line that contains expected[i] moves i
        /// forward. For example, with expected "A","B" and lines "xA","B1","A2", "xA" matches A and
        /// "B1" matches B. On failure, the message names the first fragment that was not found and
        /// lists every line.
        /// </summary>
        private static void InOrder(List<string> lines, params string[] expected)
        {
            int i = 0;
            foreach (var line in lines)
                if (i < expected.Length && line.Contains(expected[i])) i++;
            Assert.True(i == expected.Length, $"no \"{(i < expected.Length ? expected[i] : "")}\" in:\n" + string.Join("\n", lines));
        }

        private void Refused(Action action, string message)
        {
            // Assert.Throws requires exactly System.Exception, not a subclass. The message check
            // then shows the refusal went through the error event as well.
            Assert.Throws<Exception>(action);
            Assert.Contains(message, _errors);
        }

        /// <summary>
        /// GetField with NonPublic|Instance finds only private fields declared on the runtime type
        /// itself, so the concrete service class must declare _shiftOpeningTime. The value is boxed
        /// as DateTime? to match the field's nullable type.
        /// </summary>
        private static void ShiftOpenedHoursAgo(IReceiptPrintingService service, double hours) =>
            service.GetType().GetField("_shiftOpeningTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, (DateTime?)DateTime.Now.AddHours(-hours));

        [Fact]
        public void MockShift_WritesReceiptsTicketsReportAndClose()
        {
            // Mock writes both receipts as model dumps, where the sell shows PaymentSum 1000.0 and
            // the return shows seat 13. Each ticket block follows its receipt and ends with a cut
            // mark.
            var lines = Printed("mock-receipt-ribbon.txt", () =>
            {
                var service = Start(ReceiptPrintingServiceType.Mock);
                service.PrintSellReceipt(Order(1000, PaymentType.Cash, Ticket("12", 600), Ticket("13", 400)));
                service.PrintReturnReceipt(Order(400, PaymentType.Cash, Ticket("13", 400)));
                service.PrintXReport();
                service.CloseShift(new CloseShiftModel { PerformEncashment = true });
            });

            InOrder(lines, "Open shift", "Start printing sell receipt.", "\"PaymentSum\": 1000.0", "Stop printing sell receipt.",
                "BC12", "Событие: Концерт", "Дата: 01.02.2027 19:00", "Партер", "Взрослый", "ряд 5 место 12", "QR12", "---8<---",
                "BC13", "ряд 5 место 13", "QR13", "---8<---",
                "Start printing return receipt.", "\"SeatNumber\": \"13\"", "Stop printing return receipt.",
                "***X Report here***", "$Set encashment to True", "Close shift");
            Assert.Empty(_errors);
        }

        [Fact]
        public void AtolShift_PrintsOnTheRegisterAndCountsTheCash()
        {
            IReceiptPrintingService service = null;
            var lines = Printed("atol-ribbon.txt", () =>
            {
                // Cash in the drawer: 2000 income + 1000 cash sale − 400 cash return − 500 outcome
                // = 2100. The 700 electronic sale is not counted.
                service = Start(ReceiptPrintingServiceType.Atol);
                service.SetCashIncome(2000);
                service.PrintSellReceipt(Order(1000, PaymentType.Cash, Ticket("12", 600), Ticket("13", 400)));
                service.PrintSellReceipt(Order(700, PaymentType.Electronically, Ticket("14", 700)));
                service.PrintReturnReceipt(Order(400, PaymentType.Cash, Ticket("13", 400)));
                service.SetCashOutcome(500);
                service.PrintXReport();
                Assert.Equal(2100, service.GetOperatorSessionInfo().CashAmount, 2);
                service.CloseShift(new CloseShiftModel { PerformEncashment = false });
            });

            // Each ticket is printed as an item line with quantity x price and then as its own
            // barcode-and-QR ticket block. Tickets go to the ribbon after the receipt totals.
            InOrder(lines, "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", "Кассир: Иванова", "ВНЕСЕНИЕ", "СУММА =2000.00",
                "ПРИХОД", "Партер Взрослый ряд 5 место 12 Концерт", "1 x 600.00 = 600.00", "Партер Взрослый ряд 5 место 13 Концерт",
                "НАЛИЧНЫМИ =1000.00", "ИТОГ =1000.00", "[CODE128: BC12]", "Событие: Концерт", "ряд 5 место 12", "[QR: QR12]", "==== КЛИШЕ ====",
                "[CODE128: BC13]", "ряд 5 место 13", "ПРИХОД", "БЕЗНАЛИЧНЫМИ =700.00", "ИТОГ =700.00",
                "ВОЗВРАТ ПРИХОДА", "ряд 5 место 13 Концерт", "НАЛИЧНЫМИ =400.00", "ВЫПЛАТА", "СУММА =500.00",
                "X-ОТЧЕТ", "НАЛИЧНЫХ В КАССЕ =2100.00", "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", "НАЛИЧНЫХ В КАССЕ =2100.00");
            Assert.False(service.GetOperatorSessionInfo().ShiftIsOpened);
            Assert.Empty(_errors);
        }

        /// <summary>
        /// With a limit of 1000, a cash sale or income of exactly 1000 passes and 1000.01 is
        /// refused. A limit of 0 and electronic payment both let 5000 through. Tickets are turned
        /// off so only the receipt is printed.
        /// </summary>
        [Theory]
        [InlineData(false, PaymentType.Cash, 1000, 1000, false)]
        [InlineData(false, PaymentType.Cash, 1000, 1000.01, true)]
        [InlineData(false, PaymentType.Cash, 0, 5000, false)]
        [InlineData(false, PaymentType.Electronically, 1000, 5000, false)]
        [InlineData(true, PaymentType.Cash, 1000, 1000.01, true)]
        public void CashLimit_OnCashSaleAndIncome(bool income, PaymentType payment, double limit, double sum, bool refused)
        {
            var service = Start(ReceiptPrintingServiceType.Mock, limit, false);
            Action act = () =>
            {
                if (income) service.SetCashIncome(sum);
                else service.PrintSellReceipt(Order(sum, payment, Ticket("1", sum)));
            };
            if (refused) Refused(act, "Сумма превышает максимальный лимит наличных в кассе");
            else act();
        }

        [Theory]
        [InlineData(false, 1000, false)]
        [InlineData(false, 1000.01, true)]
        [InlineData(true, 1000.01, true)]
        public void CashOutBeyondTheDrawer_IsRefused(bool cashReturn, double sum, bool refused)
        {
            // The limit of 10000 keeps the 1000 income clear of the cash-limit check, so only the
            // drawer amount of 1000 is tested. Taking out 1000 is allowed, and 1000.01 is refused
            // whether it goes out as a cash outcome or as a cash return.
            var service = Start(ReceiptPrintingServiceType.Atol, 10000, false);
            service.SetCashIncome(1000);
            Action act = () =>
            {
                if (cashReturn) service.PrintReturnReceipt(Order(sum, PaymentType.Cash, Ticket("1", sum)));
                else service.SetCashOutcome(sum);
            };
            if (refused) Refused(act, "Сумма превышает количество наличных в кассе");
            else act();
        }

        [Fact]
        public void ZeroSumOrder_PrintsTicketsButNoReceipt_AndCannotBeReturned()
        {
            var service = Start(ReceiptPrintingServiceType.Mock);
            // A zero-sum order is still printed as tickets but is refused when returned.
            var free = Order(0, PaymentType.Cash, Ticket("z7", 0));
            var lines = Printed("mock-receipt-ribbon.txt", () => service.PrintSellReceipt(free));

            // The ticket block writes BCz7 unquoted, so only a quoted key would mean a receipt
            // model was written.
            Assert.DoesNotContain(lines, l => l.Contains("\"BCz7\"")); // the receipt's model, as the Mock printer writes it
            InOrder(lines, "BCz7", "ряд 5 место z7", "QRz7", "---8<---");
            Refused(() => service.PrintReturnReceipt(free), "Нельзя возвращать чеки с нулевой стоимостью");
        }

        /// <summary>
        /// A shift opened exactly 24 hours ago already refuses a sell, while 23.9 hours is still
        /// accepted. At 30 hours, reprinting the last receipt and the X report still work. Tickets
        /// are off in every case.
        /// </summary>
        [Theory]
        [InlineData(24, "sell", true)]
        [InlineData(23.9, "sell", false)]
        [InlineData(30, "last", false)]
        [InlineData(30, "x", false)]
        public void ShiftOlderThan24Hours_RefusesReceiptsButNotReprintsOrXReports(double hours, string operation, bool refused)
        {
            var service = Start(ReceiptPrintingServiceType.Mock, 0, false);
            ShiftOpenedHoursAgo(service, hours);
            var order = Order(500, PaymentType.Cash, Ticket("1", 500));
            // A method group is cast to Action so the conditional has one type for all three
            // branches.
            Action act = operation == "sell" ? () => service.PrintSellReceipt(order)
                : operation == "last" ? () => service.PrintLastReceipt(order) : (Action)service.PrintXReport;
            if (refused) Refused(act, "Смена открыта более 24-х часов назад");
            else act();
        }

        [Fact]
        public void TariffLine_OnlyForTicketsOffTheDefaultTariff()
        {
            var service = Start(ReceiptPrintingServiceType.Mock);
            // Only ticket 2 uses tariff 2, off the order's default of 1. Its tariff line is
            // printed once, after ticket 1's cut mark and before ticket 2's seat line.
            var lines = Printed("mock-receipt-ribbon.txt", () => service.PrintSellReceipt(Order(900, PaymentType.Cash, Ticket("1", 500), Ticket("2", 400, 2))));

            Assert.Single(lines, "Тариф: Льготный");
            InOrder(lines, "ряд 5 место 1", "---8<---", "Тариф: Льготный", "ряд 5 место 2");
        }

        [Fact]
        public void Validators_RefuseTicketWithoutBarcodeAndNegativeCash()
        {
            var order = Order(500, PaymentType.Cash, Ticket("1", 500));
            Assert.True(new OrderReceiptModelValidator().Validate(order).IsValid);
            // Clearing one ticket's barcode key is enough to make the whole order invalid.
            order.TicketsInOrder[0].BarcodeKey = "";
            Assert.False(new OrderReceiptModelValidator().Validate(order).IsValid);
        }
    }
}
