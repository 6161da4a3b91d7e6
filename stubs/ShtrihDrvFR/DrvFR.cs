// Stand-in for the Shtrih-M DrvFR COM driver (class VeltelixDrvFR.DrvFR): a plain register with only the members
// ShtrihDriver uses. It keeps the shift, the open document and the cash in the drawer, reports each call through
// ResultCode and ECRMode, and appends what it prints to shtrih-ribbon.txt beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VeltelixDrvFR
{
    public class DrvFR
    {
        private DateTime? _shiftOpened;
        private int? _document; // CheckType of the open receipt, -1 for a correction receipt
        private decimal _total, _cash;
        private readonly Dictionary<int, string> _blocks = new Dictionary<int, string>();
        private readonly Dictionary<string, int> _tables = new Dictionary<string, int>();
        private List<string> _current = new List<string>(), _last;
        private readonly string _ribbon = Path.Combine(Path.GetDirectoryName(typeof(DrvFR).Assembly.Location), "shtrih-ribbon.txt");

        public int ComNumber { get; set; }
        public int BaudRate { get; set; }
        public int Password { get; set; }
        public int CheckType { get; set; }
        public int Quantity { get; set; }
        public int PaymentItemSign { get; set; }
        public int CorrectionType { get; set; }
        public int CalculationSign { get; set; }
        public int TaxType { get; set; }
        public int TagNumber { get; set; }
        public int TagType { get; set; }
        public int TagValueInt { get; set; }
        public int BlockType { get; set; }
        public int BlockNumber { get; set; }
        public int BarcodeType { get; set; }
        public int BarcodeDataLength { get; set; }
        public int BarcodeStartBlockNumber { get; set; }
        public int BarcodeParameter1 { get; set; }
        public int BarcodeParameter2 { get; set; }
        public int BarcodeParameter3 { get; set; }
        public int BarcodeParameter4 { get; set; }
        public int BarcodeParameter5 { get; set; }
        public int PrintBarcodeText { get; set; }
        public int LineNumber { get; set; }
        public int StringQuantity { get; set; }
        public int TableNumber { get; set; }
        public int RowNumber { get; set; }
        public int FieldNumber { get; set; }
        public int ValueOfFieldInteger { get; set; }
        public int RegisterNumber { get; set; }
        public string TagValueStr { get; set; }
        public string StringForPrinting { get; set; }
        public string BlockDataHex { get; set; }
        public string BarCode { get; set; }
        public decimal Price { get; set; }
        public decimal Summ1 { get; set; }
        public decimal Summ2 { get; set; }
        public decimal Summ3 { get; set; }
        public decimal Summ4 { get; set; }
        public decimal Summ5 { get; set; }
        public decimal Summ6 { get; set; }
        public decimal Summ7 { get; set; }
        public decimal Summ8 { get; set; }
        public decimal Summ9 { get; set; }
        public decimal Summ10 { get; set; }
        public decimal Summ11 { get; set; }
        public decimal Summ12 { get; set; }
        public DateTime TagValueDateTime { get; set; }
        public bool Connected { get; set; }

        public int ECRMode { get; private set; }
        public string ECRModeDescription { get; private set; }
        public int ResultCode { get; private set; }
        public string ResultCodeDescription { get; private set; } = "Ошибок нет";
        public DateTime IBMSessionDateTime { get; private set; }
        public decimal ContentsOfCashRegister { get; private set; }

        public void Connect() { Connected = true; Ok(); }

        public void GetECRStatus()
        {
            ECRMode = _document.HasValue ? 8 : !_shiftOpened.HasValue ? 4 : DateTime.Now - _shiftOpened.Value < TimeSpan.FromHours(24) ? 2 : 3;
            ECRModeDescription = ECRMode == 8 ? "Открытый документ" : ECRMode == 4 ? "Закрытая смена"
                : ECRMode == 2 ? "Открытая смена, 24 часа не кончились" : "Открытая смена, 24 часа кончились";
            Ok();
        }

        public void GetIBMStatus() { IBMSessionDateTime = _shiftOpened ?? default(DateTime); Ok(); }

        public void WaitForPrinting() { }

        public void OpenSession()
        {
            if (_shiftOpened.HasValue) { Fail(1, "Смена уже открыта"); return; }
            _shiftOpened = DateTime.Now;
            Print("ОТКРЫТИЕ СМЕНЫ " + _shiftOpened.Value.ToString("dd.MM.yyyy HH:mm"));
            Ok();
        }

        public void PrintReportWithoutCleaning() => Report("X-ОТЧЕТ");

        public void PrintReportWithCleaning()
        {
            if (!Report("Z-ОТЧЕТ")) return;
            // Table 1, row 1, field 2 set to 1: the drawer is emptied with the Z report.
            if (_tables.TryGetValue("1.1.2", out var encashment) && encashment == 1 && _cash > 0)
            {
                Print("ИНКАССАЦИЯ " + _cash.ToString("0.00"));
                _cash = 0;
            }
            _shiftOpened = null;
        }

        public void OpenCheck() => Begin(CheckType, CheckType == 2 ? "ВОЗВРАТ ПРИХОДА" : "ПРИХОД");

        public void Sale() => Position();

        public void ReturnSale() => Position();

        public void CheckSubTotal()
        {
            if (!_document.HasValue) { Fail(2, "Документ не открыт"); return; }
            Summ1 = _total;
            Ok();
        }

        public void CloseCheck()
        {
            if (!_document.HasValue) { Fail(2, "Документ не открыт"); return; }
            if (Summ1 + Summ2 < _total) { Fail(3, "Сумма оплаты меньше итога чека"); return; }
            var cash = Summ1 - Math.Max(0, Summ1 + Summ2 - _total);
            if (_document == 2 && cash > _cash) { Fail(4, "Недостаточно наличности в кассе"); return; }
            _cash += _document == 2 ? -cash : cash;
            Print("ИТОГ =" + _total.ToString("0.00"));
            if (Summ1 > 0) Print("НАЛИЧНЫМИ =" + Summ1.ToString("0.00"));
            if (Summ2 > 0) Print("ЭЛЕКТРОННЫМИ =" + Summ2.ToString("0.00"));
            End();
        }

        public void FNSendTag()
        {
            Print($"Тег {TagNumber}: " + (TagType == 0 ? TagValueInt.ToString() : TagType == 6 ? TagValueDateTime.ToString("dd.MM.yyyy") : TagValueStr));
            Ok();
        }

        public void FNBeginCorrectionReceipt() => Begin(-1, "ЧЕК КОРРЕКЦИИ ПРИХОДА");

        public void FNBuildCorrectionReceipt2()
        {
            if (_document != -1) { Fail(2, "Документ не открыт"); return; }
            _total = Summ1 + Summ2 + Summ3 + Summ4 + Summ5 + Summ6 + Summ7 + Summ8 + Summ9 + Summ10 + Summ11 + Summ12;
            _cash += Summ1;
            Print((CorrectionType == 0 ? "САМОСТОЯТЕЛЬНО" : "ПО ПРЕДПИСАНИЮ") + " ИТОГ =" + _total.ToString("0.00"));
            End();
        }

        public void PrintString() { Print(StringForPrinting); Ok(); }

        public void LoadBlockData() { _blocks[BlockNumber] = BlockDataHex; Ok(); }

        public void Print2DBarcode()
        {
            var hex = string.Concat(_blocks.Where(b => b.Key >= BarcodeStartBlockNumber).OrderBy(b => b.Key).Select(b => b.Value));
            if (hex.Length < BarcodeDataLength * 2) { Fail(5, "Данные штрихкода не загружены"); return; }
            var bytes = Enumerable.Range(0, BarcodeDataLength).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            Print($"[2D-штрихкод {BarcodeType}, масштаб {BarcodeParameter3}] " + Encoding.UTF8.GetString(bytes));
            _blocks.Clear();
            Ok();
        }

        public void PrintBarcodeLine() { Print("[штрихкод]" + (PrintBarcodeText == 0 ? "" : " " + BarCode)); Ok(); }

        public void FeedDocument() { for (var i = 0; i < StringQuantity; i++) Print(""); Ok(); }

        public void RepeatDocument()
        {
            if (_last == null) { Fail(6, "Нет документа для повтора"); return; }
            Print("КОПИЯ");
            _last.ForEach(Print);
            Ok();
        }

        public void WriteTable() { _tables[$"{TableNumber}.{RowNumber}.{FieldNumber}"] = ValueOfFieldInteger; Ok(); }

        public void GetCashReg() { ContentsOfCashRegister = RegisterNumber == 241 ? _cash : 0; Ok(); }

        public void CashIncome() => Cash(Summ1, "ВНЕСЕНИЕ");

        public void CashOutcome()
        {
            if (Summ1 > _cash) { Fail(4, "Недостаточно наличности в кассе"); return; }
            Cash(-Summ1, "ВЫПЛАТА");
        }

        private void Cash(decimal sum, string title)
        {
            if (!ShiftUsable()) return;
            _cash += sum;
            Print(title + " " + Math.Abs(sum).ToString("0.00"));
            Ok();
        }

        private bool Report(string title)
        {
            if (_document.HasValue) { Fail(7, "Открыт документ"); return false; }
            if (!_shiftOpened.HasValue) { Fail(8, "Смена не открыта"); return false; }
            Print(title);
            Print("СМЕНА ОТКРЫТА " + _shiftOpened.Value.ToString("dd.MM.yyyy HH:mm"));
            Print("НАЛИЧНЫХ В КАССЕ " + _cash.ToString("0.00"));
            Ok();
            return true;
        }

        private void Begin(int type, string title)
        {
            if (_document.HasValue) { Fail(7, "Открыт документ"); return; }
            if (!ShiftUsable()) return;
            _document = type;
            _total = 0;
            _current = new List<string>();
            Print(title);
            Ok();
        }

        private void Position()
        {
            if (!_document.HasValue || _document == -1) { Fail(2, "Документ не открыт"); return; }
            _total += Quantity * Price;
            Print($"{StringForPrinting} {Quantity} x {Price:0.00} ={Quantity * Price:0.00}");
            Ok();
        }

        private void End()
        {
            _last = _current;
            _document = null;
            Ok();
        }

        private bool ShiftUsable()
        {
            GetECRStatus();
            if (ECRMode == 2) return true;
            Fail(8, ECRMode == 3 ? "Смена превысила 24 часа" : "Смена не открыта");
            return false;
        }

        private void Ok() { ResultCode = 0; ResultCodeDescription = "Ошибок нет"; }

        private void Fail(int code, string description) { ResultCode = code; ResultCodeDescription = description; }

        private void Print(string line)
        {
            if (_document.HasValue) _current.Add(line);
            File.AppendAllLines(_ribbon, new[] { line });
        }
    }
}
