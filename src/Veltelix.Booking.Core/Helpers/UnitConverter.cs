/*
 * Converts lengths between millimeters, inches and device pixels, using 25.4 mm per inch.
 */
using System;

namespace Veltelix.Booking.Core.Helpers
{
    public static class UnitConverter
    {
        /// <summary>
        /// Rounds to the nearest whole pixel, with ties going to the even neighbour. Example: 25.4
        /// mm at 300 dpi is 1 inch, which gives 300 pixels.
        /// </summary>
        public static int MillimetersToPixel(float mm, float dpi)
        {
            return (int)Math.Round(MillimetersToInch(mm) * dpi);
        }

        public static float MillimetersToInch(float mm)
        {
            return mm / 25.4f;
        }

        public static float InchesToMillimeters(float inch)
        {
            return inch * 25.4f;
        }
    }
}
