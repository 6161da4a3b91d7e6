/*
 * Result of GetShiftState; ShiftOpeningTime stays default(DateTime) unless the shift reads as
 * opened.
 */
using System;

namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class ShiftState
    {
        public bool ShiftIsOpened { get; set; }

        public int ShiftStateCode { get; set; }

        public string ShiftStateCodeDescription { get; set; }

        public DateTime ShiftOpeningTime { get; set; }
    }
}
