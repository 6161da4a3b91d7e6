using System;
using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// Register status; ReceiptType is the type of the open receipt, LibfptrRtClosed when none is open.
    /// </summary>
    public class DeviceStatus
    {
        public DateTime DeviceDateTime { get; set; }

        public ReceiptType ReceiptType { get; set; }

        public bool IsCashDrawerOpened { get; set; }

        public bool IsPaperPresent { get; set; }

        public bool IsCoverOpened { get; set; }

        public bool IsPrinterConnectionLost { get; set; }

        public bool IsPrinterError { get; set; }

        public bool IsCutError { get; set; }

        public bool IsPrinterOverheat { get; set; }

        public bool IsDeviceBlocked { get; set; }
    }
}
