// Stand-in for the Atol cash register driver library (the vendor's assembly that 007's AtolDriver uses from the
// driver's install folder). Not the vendor's API: a plain one written from what AtolDriver calls. One register:
// it keeps the connection, shift, cash drawer, open document, operator and clock, and appends every printed line
// to atol-ribbon.txt in the application's base directory. Values go in by the ids of 007's Enum/Parameter.cs
// (SetParam, cleared after each command); QueryData answers by the same ids for a data type of Enum/DataType.cs.
// Each command returns 0, or an error code with ErrorDescription telling why, as a register refuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AtolKkt
{
    public class Kkt : IDisposable
    {
        // Parameter ids (007's Enum/Parameter.cs)
        private const int BuyerContact = 1008, OperatorName = 1021, CorrectionType = 1173, CorrectionBasis = 1177,
            CorrectionDate = 1178, CorrectionDocument = 1179, AgentInn = 1226, Text = 65536, TextWrap = 65537,
            Alignment = 65538, ReceiptType = 65545, ReportType = 65546, DiscountSum = 65562, PaymentType = 65564,
            PaymentSum = 65565, TaxType = 65569, Electronically = 65572, Barcode = 65576, BarcodeType = 65577,
            BarcodePrintText = 65578, PictureNumber = 65586, DataType = 65587, Time = 65590, ShiftState = 65592,
            PaperPresent = 65594, ShiftNumber = 65599, Sum = 65613,
            DocumentsCount = 65625, FnFfdVersion = 65628, CommodityName = 65631, Price = 65632, Quantity = 65633,
            DocumentClosed = 65644, SettingId = 65650, SettingValue = 65651;

        // Device setting 1: encashment (the drawer emptied) at shift close, value 1 or 0.
        private const int EncashmentSetting = 1;
        private const int LineWidth = 42;

        private static readonly Dictionary<int, string> ReceiptNames = new Dictionary<int, string>
        {
            [1] = "ПРИХОД", [2] = "ВОЗВРАТ ПРИХОДА", [7] = "КОРРЕКЦИЯ ПРИХОДА"
        };

        private readonly Dictionary<int, object> _in = new Dictionary<int, object>();
        private readonly Dictionary<int, object> _out = new Dictionary<int, object>();
        private readonly Dictionary<int, int> _deviceSettings = new Dictionary<int, int>();
        private readonly string _ribbonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atol-ribbon.txt");
        private bool _connected, _shiftOpen, _nonFiscal;
        private const int FfdVersion = 2;
        private int _shiftNumber, _documentNumber, _receiptNumber, _receipt;
        private DateTime _shiftOpened, _lastDocumentTime;
        private TimeSpan _clockOffset;
        private double _cash, _total, _paidCash, _paidOther;
        private string _operator = "";
        private List<string> _document = new List<string>(), _lastDocument;

        /// <summary>libraryPath: the folder the vendor's native library would load from; the stand-in has none.</summary>
        public Kkt(string libraryPath)
        {
        }

        public string ErrorDescription { get; private set; } = "Ошибок нет";

        /// <summary>
        /// This stub ignores every connection setting, and Open then succeeds whatever was set,
        /// unlike a real register driver, which fails to connect when the device cannot be reached.
        /// </summary>
        public void SetSetting(string name, string value) { }
        public void SetParam(int id, object value) => _in[id] = value;
        public int GetParamInt(int id) => _out.TryGetValue(id, out var v) ? Convert.ToInt32(v) : 0;
        public double GetParamDouble(int id) => _out.TryGetValue(id, out var v) ? Convert.ToDouble(v) : 0;
        public bool GetParamBool(int id) => _out.TryGetValue(id, out var v) && (bool)v;
        public DateTime GetParamDateTime(int id) => _out.TryGetValue(id, out var v) ? (DateTime)v : default;

        public int Open()
        {
            _connected = true;
            return Run(() => { });
        }

        public int Close() => Run(() => _connected = false);

        public void Dispose() => _connected = false;

        public int OperatorLogin() => Run(() => _operator = Str(OperatorName));

        public int OpenShift() => Run(() =>
        {
            if (_shiftOpen) throw new Refusal(2, "Смена уже открыта");
            NoDocument();
            _shiftOpen = true;
            _shiftNumber++;
            _receiptNumber = 0;
            _shiftOpened = Now;
            Begin("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", $"Смена №{_shiftNumber}");
            EndDocument();
        });

        public int OpenReceipt() => Run(() =>
        {
            OpenShiftOnly();
            NoDocument();
            var type = Int(ReceiptType);
            if (!ReceiptNames.ContainsKey(type)) throw new Refusal(9, "Неверный тип чека");
            _receipt = type;
            _total = _paidCash = _paidOther = 0;
            Begin("КАССОВЫЙ ЧЕК" + (type == 7 ? " КОРРЕКЦИИ" : ""), ReceiptNames[type]);
            if (type == 7)
                Print("Коррекция: " + (Int(CorrectionType) == 0 ? "самостоятельно" : "по предписанию"),
                    $"Основание: {Str(CorrectionBasis)} №{Str(CorrectionDocument)} от " +
                    (_in.TryGetValue(CorrectionDate, out var date) ? ((DateTime)date).ToString("dd.MM.yyyy") : ""));
            if (Str(BuyerContact) != "") Print("Покупатель: " + Str(BuyerContact));
            if (_in.TryGetValue(Electronically, out var e) && (bool)e) Print("ЧЕК В ЭЛЕКТРОННОЙ ФОРМЕ");
        });

        public int RegisterPosition() => Run(() =>
        {
            ReceiptOnly();
            var price = Num(Price);
            var quantity = Num(Quantity);
            _total += price * quantity;
            Print(Str(CommodityName), $"{quantity} x {Money(price)} = {Money(price * quantity)}", Int(TaxType) == 6 ? "БЕЗ НДС" : "");
            if (Num(DiscountSum) > 0) Print("Скидка " + Money(Num(DiscountSum)));
            if (Str(AgentInn) != "") Print("ИНН поставщика " + Str(AgentInn));
        });

        public int RegisterPayment() => Run(() =>
        {
            ReceiptOnly();
            var cash = Int(PaymentType) == 0;
            if (cash) _paidCash += Num(PaymentSum); else _paidOther += Num(PaymentSum);
            Print((cash ? "НАЛИЧНЫМИ =" : "БЕЗНАЛИЧНЫМИ =") + Money(Num(PaymentSum)));
        });

        public int CloseReceipt() => Run(() =>
        {
            ReceiptOnly();
            if (_paidCash + _paidOther < _total - 0.001) throw new Refusal(7, "Сумма оплаты меньше суммы чека");
            if (_paidOther > _total + 0.001) throw new Refusal(8, "Безналичная оплата больше суммы чека");
            var change = _paidCash + _paidOther - _total;
            var cashIn = _receipt == 2 ? change - _paidCash : _paidCash - change;
            if (_cash + cashIn < -0.001) throw new Refusal(10, "Недостаточно наличности в кассе");
            _cash += cashIn;
            Print("ИТОГ =" + Money(_total));
            if (change > 0.001) Print("СДАЧА =" + Money(change));
            Print($"Чек №{++_receiptNumber}");
            EndDocument();
        });

        public int CancelReceipt() => Run(() =>
        {
            ReceiptOnly();
            Print("ЧЕК АННУЛИРОВАН");
            EndDocument();
        });

        public int BeginNonFiscalDocument() => Run(() =>
        {
            NoDocument();
            _nonFiscal = true;
        });

        public int EndNonFiscalDocument() => Run(() =>
        {
            if (!_nonFiscal) throw new Refusal(6, "Документ не открыт");
            _nonFiscal = false;
        });

        public int PrintText() => Run(() =>
        {
            foreach (var line in Str(Text).Replace("\r", "").Split('\n'))
                Print(Wrap(line, Int(TextWrap)).Select(Align).ToArray());
        });

        public int PrintCliche() => Run(() => Print("==== КЛИШЕ ===="));

        public int PrintPicture() => Run(() => Print(Align($"[картинка №{Int(PictureNumber)}]")));

        public int PrintBarcode() => Run(() =>
        {
            Print(Align($"[{(Int(BarcodeType) == 1 ? "QR" : "CODE128")}: {Str(Barcode)}]"));
            if (_in.TryGetValue(BarcodePrintText, out var text) && (bool)text) Print(Align(Str(Barcode)));
        });

        public int Report() => Run(() =>
        {
            NoDocument();
            switch (Int(ReportType))
            {
                case 0:
                    if (!_shiftOpen) throw new Refusal(3, "Смена закрыта");
                    Begin();
                    if (_deviceSettings.TryGetValue(EncashmentSetting, out var encashment) && encashment == 1 && _cash > 0)
                    {
                        Print("ИНКАССАЦИЯ", "СУММА =" + Money(_cash));
                        _cash = 0;
                    }
                    Print("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", $"Смена №{_shiftNumber}", $"Чеков за смену: {_receiptNumber}", "НАЛИЧНЫХ В КАССЕ =" + Money(_cash));
                    _shiftOpen = false;
                    EndDocument();
                    break;
                case 1:
                    Print("X-ОТЧЕТ", _shiftOpen ? $"Смена №{_shiftNumber} открыта {_shiftOpened:dd.MM.yyyy HH:mm}" : "Смена закрыта",
                        $"Чеков за смену: {_receiptNumber}", "НАЛИЧНЫХ В КАССЕ =" + Money(_cash));
                    break;
                case 2:
                    if (_lastDocument == null) throw new Refusal(11, "Документов нет");
                    Print("КОПИЯ");
                    Print(_lastDocument.ToArray());
                    break;
                default:
                    throw new Refusal(12, "Отчет не поддерживается");
            }
        });

        public int CashIncome() => Run(() => CashOperation("ВНЕСЕНИЕ", Num(Sum)));

        public int CashOutcome() => Run(() =>
        {
            if (Num(Sum) > _cash + 0.001) throw new Refusal(10, "Недостаточно наличности в кассе");
            CashOperation("ВЫПЛАТА", -Num(Sum));
        });

        public int WriteDateTime() => Run(() => _clockOffset = (DateTime)_in[Time] - System.DateTime.Now);

        public int WriteSetting() => Run(() => _deviceSettings[Int(SettingId)] = Int(SettingValue));

        public int QueryData() => Run(() =>
        {
            _out.Clear();
            var expired = _shiftOpen && Now - _shiftOpened > TimeSpan.FromHours(24);
            switch (Int(DataType))
            {
                case 0: // status
                    _out[Time] = Now;
                    _out[ReceiptType] = _receipt;
                    // This stub always reports paper as present, unlike a real register, which
                    // reports what its paper sensor shows.
                    _out[PaperPresent] = true;
                    _out[DocumentClosed] = _receipt == 0 && !_nonFiscal;
                    _out[FnFfdVersion] = FfdVersion;
                    break;
                case 1: // cash in the drawer
                    _out[Sum] = _cash;
                    break;
                case 14: // shift state
                    _out[ShiftState] = _shiftOpen ? (expired ? 2 : 1) : 0;
                    _out[ShiftNumber] = _shiftNumber;
                    _out[Time] = _shiftOpen ? _shiftOpened : default;
                    break;
                case 40: // exchange with the data operator: every document is sent as it closes
                    // This stub fixes the unsent document count at 0, unlike a real register,
                    // which reports the documents still waiting to be sent to the data operator.
                    _out[DocumentsCount] = 0;
                    _out[Time] = _lastDocumentTime;
                    break;
                default:
                    throw new Refusal(13, "Запрос не поддерживается");
            }
        });

        private DateTime Now => System.DateTime.Now + _clockOffset;

        private int Run(Action command)
        {
            try
            {
                if (!_connected) throw new Refusal(1, "Нет связи с ККТ");
                command();
                ErrorDescription = "Ошибок нет";
                return 0;
            }
            catch (Refusal refusal)
            {
                ErrorDescription = refusal.Message;
                return refusal.Code;
            }
            finally
            {
                _in.Clear();
            }
        }

        private void CashOperation(string title, double sum)
        {
            OpenShiftOnly();
            NoDocument();
            _cash += sum;
            Begin(title, "СУММА =" + Money(Math.Abs(sum)), "НАЛИЧНЫХ В КАССЕ =" + Money(_cash));
            EndDocument();
        }

        private void OpenShiftOnly()
        {
            if (!_shiftOpen) throw new Refusal(3, "Смена закрыта");
            if (Now - _shiftOpened > TimeSpan.FromHours(24)) throw new Refusal(4, "Смена превысила 24 часа");
        }

        private void NoDocument()
        {
            if (_receipt != 0 || _nonFiscal) throw new Refusal(5, "Документ уже открыт");
        }

        private void ReceiptOnly()
        {
            if (_receipt == 0) throw new Refusal(6, "Чек не открыт");
        }

        private void EndDocument()
        {
            _lastDocumentTime = Now;
            Print($"Кассир: {_operator}", $"ФД №{++_documentNumber}  {_lastDocumentTime:dd.MM.yyyy HH:mm}", new string('-', LineWidth));
            _lastDocument = _document;
            _document = new List<string>();
            _receipt = 0;
        }

        // Starts the lines of a fiscal document, the one that the last document report copies.
        private void Begin(params string[] lines)
        {
            _document = new List<string>();
            Print(lines);
        }

        private void Print(params string[] lines)
        {
            _document.AddRange(lines);
            File.AppendAllLines(_ribbonPath, lines);
        }

        // Mode 1 wraps at words (at the width where a word is longer); mode 0 cuts the line at the width.
        private static IEnumerable<string> Wrap(string line, int mode)
        {
            while (line.Length > LineWidth && mode == 1)
            {
                var cut = line.LastIndexOf(' ', LineWidth) > 0 ? line.LastIndexOf(' ', LineWidth) : LineWidth;
                yield return line.Substring(0, cut);
                line = line.Substring(cut).TrimStart();
            }
            yield return line.Length > LineWidth ? line.Substring(0, LineWidth) : line;
        }

        private string Align(string line)
        {
            var alignment = Int(Alignment);
            var pad = Math.Max(0, LineWidth - line.Length);
            return alignment == 1 ? new string(' ', pad / 2) + line : alignment == 2 ? new string(' ', pad) + line : line;
        }

        private int Int(int id) => _in.TryGetValue(id, out var v) ? Convert.ToInt32(v) : 0;
        private double Num(int id) => _in.TryGetValue(id, out var v) ? Convert.ToDouble(v) : 0;
        private string Str(int id) => _in.TryGetValue(id, out var v) ? Convert.ToString(v) ?? "" : "";
        private static string Money(double sum) => sum.ToString("0.00", CultureInfo.InvariantCulture);

        private class Refusal : Exception
        {
            public Refusal(int code, string message) : base(message) { Code = code; }
            public int Code { get; }
        }
    }
}
