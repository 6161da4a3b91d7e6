/*
 * Reports shift state, cash limit and cash on hand for the operator.
 */
using System;
using System.Reflection;

namespace Veltelix.Booking.ReceiptPrintingService.Models
{
    public class OperatorSessionInfoModel
    {
        public bool ShiftIsOpened { get; set; }
        public double CashLimit { get; set; }
        public double CashAmount { get; set; }
        public DateTime? ShiftOpeningTime { get; set; }
        /// <summary>
        /// Computed from the entry assembly on every read, so it is never stored or set.
        /// </summary>
        public string AssemblyVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();
    }
}
