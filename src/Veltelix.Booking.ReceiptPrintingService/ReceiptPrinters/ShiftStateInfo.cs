/*
 * Immutable snapshot of whether a fiscal shift is open and when it opened, returned by printers'
 * GetShiftState methods.
 */
using System;

namespace Veltelix.Booking.ReceiptPrintingService.ReceiptPrinters
{
    public class ShiftStateInfo
    {
        public ShiftStateInfo(bool isOpen, DateTime openingTime)
        {
            IsOpen = isOpen;
            OpeningTime = openingTime;
        }

        public bool IsOpen { get; }
        public DateTime OpeningTime { get; }
    }
}
