/*
 * Wraps a COM fiscal-printer driver object behind methods for shifts, reports, sale and return
 * checks, correction receipts, text, barcodes and cash operations. Each method sets properties on
 * the one shared driver instance and then calls a driver command, so inputs and outputs pass
 * through that object's properties. Most methods call CheckDevice around the command, which turns
 * a non-zero driver result code into CommandNotExecutedException. Open must be called first to
 * connect, and Close drops the connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Veltelix.ShtrihDriverAdapter.Enums;
using Veltelix.ShtrihDriverAdapter.Exceptions;
using Veltelix.ShtrihDriverAdapter.Models;
using VeltelixDrvFR;

namespace Veltelix.ShtrihDriverAdapter
{
    public class ShtrihDriver
    {
        /// <summary>
        /// Single COM driver instance whose properties serve as input and output of every command.
        /// </summary>
        private readonly DrvFR Driver;

        /// <summary>
        /// Block length in hex characters, so each loaded block carries 64 bytes of QR data.
        /// </summary>
        private const byte QRblockSize = 128;

        /// <summary>
        /// ECRMode value that OpenShift requires before opening a shift and that CloseShift
        /// refuses.
        /// </summary>
        private const int CloseSession = 4;

        /// <summary>
        /// ECRMode value that CheckDocumentClosed reports as an open document.
        /// </summary>
        private const int DocumentOpen = 8;

        /// <summary>
        /// Item titles longer than this are cut to their first 100 characters before printing.
        /// </summary>
        private const int ProductNameMaxLength = 100;

        /// <summary>
        /// Creates the driver through its COM class ID and sets port and speed; the connection
        /// itself is made later by Open.
        /// </summary>
        public ShtrihDriver(string comPort, SettingsBaudRate baudRate)
        {
            var drvFR = (DrvFR)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE")));
            // Takes the first run of digits in the port name, so "COM3" gives 3 and "COM12" gives
            // 12; a name with no digits makes int.Parse throw FormatException.
            drvFR.ComNumber = int.Parse(Regex.Match(comPort, @"\d+").Value);
            drvFR.BaudRate = (int)baudRate;

            Driver = drvFR;
        }

        /// <summary>
        /// Connects, then throws if the connect command left a non-zero result code.
        /// </summary>
        public void Open()
        {
            Driver.Connect();
            CheckDevice();
        }

        public void Close()
        {
            Driver.Connected = false;
        }

        /// <summary>
        /// Opens a shift only when the device reports ECRMode CloseSession; in any other mode it
        /// throws with the mode number as Code and the mode description as message.
        /// </summary>
        public void OpenShift()
        {
            CheckDevice();
            // Refreshes ECRMode and ECRModeDescription before they are read below.
            Driver.GetECRStatus();
            if (Driver.ECRMode == CloseSession)
            {
                Driver.OpenSession();
                Driver.WaitForPrinting();
                CheckDevice();
            }
            else
            {
                throw new CommandNotExecutedException(Driver.ECRMode, Driver.ECRModeDescription);
            }
        }

        /// <summary>
        /// Prints the report with cleaning in any mode except CloseSession; when the device already
        /// reports CloseSession it throws with the mode code and description.
        /// </summary>
        public void CloseShift()
        {
            CheckDevice();
            Driver.GetECRStatus();
            if (Driver.ECRMode != CloseSession)
            {
                Driver.PrintReportWithCleaning();
                Driver.WaitForPrinting();
                CheckDevice();
            }
            else
            {
                throw new CommandNotExecutedException(Driver.ECRMode, Driver.ECRModeDescription);
            }
        }

        /// <summary>
        /// Unlike CloseShift, this does not read ECRMode before printing.
        /// </summary>
        public void PrintXReport()
        {
            CheckDevice();
            Driver.PrintReportWithoutCleaning();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// Opens a sale check, registers each ticket as one unit at its net price, subtotals and
        /// closes the check with the amount on cash or card.
        /// </summary>
        public void PrintSellReceipt(Receipt receipt)
        {
            Driver.CheckType = (int)CheckType.Sell;
            // Both payment sums are cleared before the check is opened.
            Driver.Summ1 = decimal.Zero;
            Driver.Summ2 = decimal.Zero;
            Driver.OpenCheck();
            foreach (var ticket in receipt.Tickets)
            {
                // For a non-blank INN, tag 1057 (AgentType as integer) and tag 1226 (INN as
                // string) are sent right before that item's Sale.
                if (!string.IsNullOrWhiteSpace(ticket.INN))
                {
                    Driver.TagNumber = 1057;
                    Driver.TagType = 0;
                    Driver.TagValueInt = ticket.AgentType;
                    Driver.FNSendTag();
                    Driver.TagNumber = 1226;
                    Driver.TagType = 7;
                    Driver.TagValueStr = ticket.INN;
                    Driver.FNSendTag();
                }

                // Price 150 with Discount 20 gives 130; Quantity is always 1, so each ticket is
                // one unit.
                var netPrice = ticket.Price - ticket.Discount;
                Driver.Quantity = 1;
                Driver.Price = netPrice;
                // Titles longer than ProductNameMaxLength are cut; a null Title throws in
                // SubString.
                Driver.StringForPrinting = SubString(ticket.Title, 0, ProductNameMaxLength);
                Driver.PaymentItemSign = (int)ticket.ItemType;
                Driver.Sale();
                // Checking after every Sale stops the loop at the first rejected item, without
                // reaching CloseCheck.
                CheckDevice();
            }
            Driver.CheckSubTotal();
            // Cash leaves Summ1 as it is; Card moves the value Summ1 holds at this point into
            // Summ2 and zeroes Summ1; any other TypeClose leaves both sums untouched.
            switch (receipt.TypeClose)
            {
                case TypeClose.Cash:
                    Driver.Summ1 = Driver.Summ1;
                    break;
                case TypeClose.Card:
                    Driver.Summ2 = Driver.Summ1;
                    Driver.Summ1 = decimal.Zero;
                    break;
            }
            Driver.CloseCheck();
            CheckDevice();
        }

        /// <summary>
        /// Same flow as PrintSellReceipt, with a ReturnSell check and ReturnSale per item, but
        /// without the INN tags and PaymentItemSign.
        /// </summary>
        public void PrintReturnSellReceipt(Receipt receipt)
        {
            Driver.Summ1 = decimal.Zero;
            Driver.Summ2 = decimal.Zero;
            Driver.CheckType = (int)CheckType.ReturnSell;
            Driver.OpenCheck();
            foreach (var ticket in receipt.Tickets)
            {
                var netPrice = ticket.Price - ticket.Discount;
                Driver.Quantity = 1;
                Driver.Price = netPrice;
                Driver.StringForPrinting = SubString(ticket.Title, 0, ProductNameMaxLength);
                Driver.ReturnSale();
                CheckDevice();
            }
            Driver.CheckSubTotal();
            switch (receipt.TypeClose)
            {
                case TypeClose.Cash:
                    Driver.Summ1 = Driver.Summ1;
                    break;
                case TypeClose.Card:
                    Driver.Summ2 = Driver.Summ1;
                    Driver.Summ1 = decimal.Zero;
                    break;
            }
            Driver.CloseCheck();
            CheckDevice();
        }

        /// <summary>
        /// Begins a correction receipt, sends the basis, date and document-number tags, puts Price
        /// on cash or card and zeroes all other sums before building.
        /// </summary>
        public void PrintSellCorrectionReceipt(CorrectionInfo correctionInfo)
        {
            CheckDevice();
            Driver.FNBeginCorrectionReceipt();
            Driver.CorrectionType = (int)correctionInfo.CorrectionType;
            // Сorrection receipt - basis for correction
            Driver.TagNumber = 1177;
            Driver.TagType = 7;
            Driver.TagValueStr = correctionInfo.CorrectionBasis;
            Driver.FNSendTag();
            // Сorrection receipt date
            Driver.TagNumber = 1178;
            Driver.TagType = 6;
            // Only the date part is sent; the time of CorrectionDate is dropped.
            Driver.TagValueDateTime = correctionInfo.CorrectionDate.Date;
            Driver.FNSendTag();
            Driver.TagNumber = 1179;
            Driver.TagType = 7;
            Driver.TagValueStr = correctionInfo.DocumentNumber;
            Driver.FNSendTag();
            Driver.CalculationSign = 1;
            // Cash sends Price as Summ1 and Card as Summ2, with the other set to zero; any other
            // TypeClose leaves Summ1 and Summ2 unset by this method.
            switch (correctionInfo.TypeClose)
            {
                case TypeClose.Cash:
                    Driver.Summ1 = correctionInfo.Price;
                    Driver.Summ2 = decimal.Zero;
                    break;
                case TypeClose.Card:
                    Driver.Summ2 = correctionInfo.Price;
                    Driver.Summ1 = decimal.Zero;
                    break;
            }
            // Summ3 through Summ12 are zeroed so only the chosen cash or card sum carries an
            // amount.
            Driver.Summ3 = decimal.Zero;
            Driver.Summ4 = decimal.Zero;
            Driver.Summ5 = decimal.Zero;
            Driver.Summ6 = decimal.Zero;
            Driver.Summ7 = decimal.Zero;
            Driver.Summ8 = decimal.Zero;
            Driver.Summ9 = decimal.Zero;
            Driver.Summ10 = decimal.Zero;
            Driver.Summ11 = decimal.Zero;
            Driver.Summ12 = decimal.Zero;
            Driver.TaxType = 1;
            Driver.FNBuildCorrectionReceipt2();
            CheckDevice();
        }

        /// <summary>
        /// Prints title, date and ticket info as three separate lines, waiting and checking after
        /// each, so a failure on one line stops the remaining ones.
        /// </summary>
        public void PrintOrderInfo(OrderInfo info)
        {
            CheckDevice();
            Driver.WaitForPrinting();
            Driver.StringForPrinting = info.Title;
            Driver.PrintString();
            Driver.WaitForPrinting();
            CheckDevice();
            Driver.StringForPrinting = info.Date;
            Driver.PrintString();
            Driver.WaitForPrinting();
            CheckDevice();
            Driver.StringForPrinting = info.TicketInfo;
            Driver.PrintString();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// Loads the value as UTF-8 hex in numbered blocks, then prints one QR code from block 0
        /// with the given scale; BarcodeType in the parameters is not read.
        /// </summary>
        public void PrintQR(PrintBarcodeParameters printBarcodeParameters)
        {
            CheckDevice();
            Driver.WaitForPrinting();
            var hexString = StringToHexString(printBarcodeParameters.Value);
            // Ceiling division: 300 hex characters give (300 + 127) / 128 = 3 blocks of 128, 128
            // and 44 characters; an empty value gives 0 blocks.
            int blocksCount = (hexString.Length + QRblockSize - 1) / QRblockSize;
            for (int i = 0; i < blocksCount; i++)
            {
                Driver.BlockType = 0;
                Driver.BlockNumber = i;
                // The last block is shorter because SubString takes only what remains.
                Driver.BlockDataHex = SubString(hexString, i * QRblockSize, QRblockSize);
                Driver.LoadBlockData();
            }
            Driver.BarcodeType = (int)BarcodeType.QRCode;
            // Two hex characters per byte, so 300 characters are 150 bytes of data.
            Driver.BarcodeDataLength = hexString.Length / 2;
            Driver.BarcodeStartBlockNumber = 0;
            Driver.BarcodeParameter1 = 0;
            Driver.BarcodeParameter2 = 0;
            // Scale goes in as the third barcode parameter; the other four are zero.
            Driver.BarcodeParameter3 = printBarcodeParameters.Scale;
            Driver.BarcodeParameter4 = 0;
            Driver.BarcodeParameter5 = 0;
            Driver.Print2DBarcode();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// Prints a linear barcode from Value only; Scale and BarcodeType in the parameters are not
        /// read, and the driver's BarcodeType is set to 0.
        /// </summary>
        public void PrintBarcode(PrintBarcodeParameters barcodeParameters)
        {
            CheckDevice();
            Driver.WaitForPrinting();
            Driver.BarCode = barcodeParameters.Value;
            Driver.PrintBarcodeText = 1;
            Driver.LineNumber = 80;
            Driver.BarcodeType = 0;
            Driver.PrintBarcodeLine();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// Waits and checks before feeding by quantity; the feed's own result code is not checked
        /// here.
        /// </summary>
        public void FeedDocument(int quantity)
        {
            Driver.WaitForPrinting();
            CheckDevice();
            Driver.StringQuantity = quantity;
            Driver.FeedDocument();
        }

        /// <summary>
        /// Reads the status, then asks the device to repeat its last document and waits before
        /// checking.
        /// </summary>
        public void PrintLastReceipt()
        {
            CheckDevice();
            Driver.GetECRStatus();
            Driver.RepeatDocument();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// True for every ECRMode except DocumentOpen; ResultCode is not checked here.
        /// </summary>
        public bool CheckDocumentClosed()
        {
            Driver.GetECRStatus();
            return Driver.ECRMode != DocumentOpen;
        }

        /// <summary>
        /// Writes 1 or 0 into table 1, row 1, field 2; the write result is not checked here.
        /// </summary>
        public void SetEncashmentParameter(bool performEncashment)
        {
            Driver.TableNumber = 1;
            Driver.RowNumber = 1;
            Driver.FieldNumber = 2;
            Driver.ValueOfFieldInteger = performEncashment ? 1 : 0;
            Driver.WriteTable();
        }

        /// <summary>
        /// Reads the result code of the last driver command: 0 passes, and any other value throws
        /// with that code and the driver's description.
        /// </summary>
        public void CheckDevice()
        {
            var resultCode = Driver.ResultCode;
            if (resultCode != 0)
            {
                throw new CommandNotExecutedException(resultCode, Driver.ResultCodeDescription);
            }
        }

        /// <summary>
        /// Reports the shift as opened only when ECRMode equals StateShift.Opened; only then is the
        /// opening time fetched by a second status call, otherwise ShiftOpeningTime stays
        /// default(DateTime).
        /// </summary>
        public ShiftState GetShiftState()
        {
            Driver.GetECRStatus();
            var shiftIsOpened = Driver.ECRMode == StateShift.Opened;
            var response = new ShiftState
            {
                ShiftIsOpened = shiftIsOpened,
                ShiftStateCode = Driver.ECRMode,
                ShiftStateCodeDescription = Driver.ECRModeDescription
            };
            if (shiftIsOpened)
            {
                Driver.GetIBMStatus();
                response.ShiftOpeningTime = Driver.IBMSessionDateTime;
            }
            return response;   
        }

        /// <summary>
        /// Reads register 241 with password 30 and returns its contents; a non-zero result code
        /// throws just as CheckDevice would.
        /// </summary>
        public decimal GetCashSumInCashDrawer()
        {
            CheckDevice();
            Driver.WaitForPrinting();
            Driver.Password = 30;
            Driver.RegisterNumber = 241;
            Driver.GetCashReg();
            if (Driver.ResultCode == 0)
            {
                return Driver.ContentsOfCashRegister;
            }
            throw new CommandNotExecutedException(Driver.ResultCode, Driver.ResultCodeDescription);
        }

        /// <summary>
        /// Passes sum in Summ1 to CashIncome and waits; the result code is left for the caller to
        /// check with CheckDevice.
        /// </summary>
        public void CashIncome(decimal sum)
        {
            Driver.Summ1 = sum;
            Driver.CashIncome();
            Driver.WaitForPrinting();
        }

        /// <summary>
        /// Passes sum in Summ1 to CashOutcome and waits, leaving the result code unchecked here.
        /// </summary>
        public void CashOutcome(decimal sum)
        {
            Driver.Summ1 = sum;
            Driver.CashOutcome();
            Driver.WaitForPrinting();
        }
        /// <summary>
        /// Prints one line with the same wait-and-check pattern as PrintOrderInfo.
        /// </summary>
        public void PrintText(string text)
        {
            CheckDevice();
            Driver.WaitForPrinting();
            Driver.StringForPrinting = text;
            Driver.PrintString();
            Driver.WaitForPrinting();
            CheckDevice();
        }

        /// <summary>
        /// Gives the UTF-8 bytes as uppercase hex with no separators, two characters per byte; a
        /// null text throws.
        /// </summary>
        private static string StringToHexString(string text)
        {
            return BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");
        }

        /// <summary>
        /// Returns up to length characters from start, shortened when the text ends first: a
        /// 130-character title with start 0 and length 100 gives 100 characters, and a 40-character
        /// one stays whole.
        /// </summary>
        private static string SubString(string text, int start, int length)
        {
            return text.Substring(start, Math.Min(text.Length - start, length));
        }
    }
}
