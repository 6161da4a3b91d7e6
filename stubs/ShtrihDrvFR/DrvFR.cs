// Stand-in for the Shtrih-M DrvFR COM driver (class VeltelixDrvFR.DrvFR): only the members that ShtrihDriver uses,
// so that 013 compiles. It holds no register: ShtrihDriver creates the driver by COM class id, which Mono cannot do
// (Marshal.GetTypeFromCLSID throws), so it is never run here; on Windows the vendor's interop assembly takes its place.
using System;

namespace VeltelixDrvFR
{
    public class DrvFR
    {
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

        /// <summary>
        /// These six read-only values are never set here, so they keep their defaults (0, null,
        /// DateTime.MinValue). The real driver fills them in from the register, and ResultCode
        /// reports the outcome of each call.
        /// </summary>
        public int ECRMode { get; }
        public string ECRModeDescription { get; }
        public int ResultCode { get; }
        public string ResultCodeDescription { get; }
        public DateTime IBMSessionDateTime { get; }
        public decimal ContentsOfCashRegister { get; }

        /// <summary>
        /// Every method has an empty body, so no command reaches a register and no property
        /// changes. The real driver runs the command and then sets ResultCode and the status
        /// values.
        /// </summary>
        public void Connect() { }
        public void GetECRStatus() { }
        public void GetIBMStatus() { }
        public void WaitForPrinting() { }
        public void OpenSession() { }
        public void PrintReportWithoutCleaning() { }
        public void PrintReportWithCleaning() { }
        public void OpenCheck() { }
        public void Sale() { }
        public void ReturnSale() { }
        public void CheckSubTotal() { }
        public void CloseCheck() { }
        public void FNSendTag() { }
        public void FNBeginCorrectionReceipt() { }
        public void FNBuildCorrectionReceipt2() { }
        public void PrintString() { }
        public void LoadBlockData() { }
        public void Print2DBarcode() { }
        public void PrintBarcodeLine() { }
        public void FeedDocument() { }
        public void RepeatDocument() { }
        public void WriteTable() { }
        public void GetCashReg() { }
        public void CashIncome() { }
        public void CashOutcome() { }
    }
}
