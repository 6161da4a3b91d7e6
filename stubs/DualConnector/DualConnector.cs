// Stand-in for the COM interop types of the DualConnector card terminal driver (a device that
// cannot be had here): DCLink, SAPacket and ISAPacket with the members that
// Veltelix.DualConnectorDriverAdapter calls. The terminal approves a pay with a new reference
// number, refunds (cancels) a reference number it knows, and its day report sums the day's
// operations. Its state lives for the process, as a terminal's lives for the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DualConnector
{
    public interface ISAPacket
    {
        string TerminalDateTime { get; set; }
        string Amount { get; set; }
        string CurrencyCode { get; set; }
        string ReferenceNumber { get; set; }
        int OperationCode { get; set; }
        int Status { get; set; }
        string ReceiptData { get; set; }
        string TextResponse { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public string TerminalDateTime { get; set; }
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public string ReferenceNumber { get; set; }
        public int OperationCode { get; set; }
        public int Status { get; set; }
        public string ReceiptData { get; set; }
        public string TextResponse { get; set; }
    }

    public class DCLink : IDisposable
    {
        private const int Approved = 1, Refused = 16;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, long> Payments = new Dictionary<string, long>();
        private static readonly List<KeyValuePair<int, long>> Day = new List<KeyValuePair<int, long>>();
        private static int _lastRrn = (int)(DateTime.Now.TimeOfDay.TotalSeconds * 10);
        public int ErrorCode { get; }

        public void InitResources() { }

        public void FreeResources() { }

        public void Dispose() { }

        /// <summary>
        /// timeoutMs is ignored and the answer comes at once, whereas a terminal exchange waits on
        /// the device up to that time.
        /// </summary>
        public void Exchange(ref ISAPacket request, ref ISAPacket response, int timeoutMs)
        {
            lock (Sync)
            {
                long amount;
                long.TryParse(request.Amount, out amount);
                response.Amount = request.Amount;
                switch (request.OperationCode)
                {
                    case 1:
                        if (amount <= 0) { response.Status = Refused; return; }
                        string rrn = (++_lastRrn).ToString("D12");
                        Payments[rrn] = amount;
                        Day.Add(new KeyValuePair<int, long>(1, amount));
                        Answer(response, rrn, Slip(request, "ОПЛАТА", amount, rrn));
                        return;
                    case 29:
                        long paid;
                        if (request.ReferenceNumber == null || !Payments.TryGetValue(request.ReferenceNumber, out paid) || amount <= 0 || amount > paid)
                        {
                            response.Status = Refused;
                            response.TextResponse = "Операция с RRN " + request.ReferenceNumber + " на сумму " + Rub(amount) + " не найдена";
                            return;
                        }
                        Payments.Remove(request.ReferenceNumber);
                        Day.Add(new KeyValuePair<int, long>(29, amount));
                        Answer(response, request.ReferenceNumber, Slip(request, "ОТМЕНА", amount, request.ReferenceNumber));
                        return;
                    case 26:
                        Answer(response, null, null);
                        return;
                    case 59:
                        var report = new StringBuilder("ИТОГИ ДНЯ " + request.TerminalDateTime + "\n");
                        foreach (var op in new[] { 1, 29 })
                        {
                            var ops = Day.Where(o => o.Key == op).ToList();
                            report.Append((op == 1 ? "ОПЛАТ" : "ОТМЕН") + ": " + ops.Count + " НА " + Rub(ops.Sum(o => o.Value)) + "\n");
                        }
                        Day.Clear();
                        Answer(response, null, report.ToString());
                        return;
                    default:
                        response.Status = Refused;
                        response.TextResponse = "Неизвестная операция " + request.OperationCode;
                        return;
                }
            }
        }

        private static void Answer(ISAPacket response, string rrn, string receipt)
        {
            response.Status = Approved;
            response.ReferenceNumber = rrn;
            response.ReceiptData = receipt;
            response.TextResponse = "ОДОБРЕНО";
        }

        private static string Slip(ISAPacket request, string operation, long amount, string rrn)
        {
            return operation + "\n" + request.TerminalDateTime + "\nСУММА: " + Rub(amount) + " (" + request.CurrencyCode + ")\nRRN: " + rrn + "\nОДОБРЕНО";
        }

        private static string Rub(long kopecks) => (kopecks / 100) + "." + (kopecks % 100).ToString("D2");
    }
}
