using System.Collections.Generic;

namespace Veltelix.TicketGenerator.Config
{
    /// <summary>
    /// Layout saved by ElementsConfigSerializer; for example ShiftViewXInPixels is stored under the
    /// key shift_view_xin_pixels.
    /// </summary>
    public class TicketRenderingConfig
    {
        public IEnumerable<Element> Elements { get; set; }
      
        public float Width { get; set; }

        public float Height { get; set; }

        /// <summary>
        /// Calibration offsets are floats, while the view shifts below are whole pixels.
        /// </summary>
        public float CalibrateX { get; set; }

        public float CalibrateY { get; set; }

        public int ShiftViewXInPixels { get; set; }

        public int ShiftViewYInPixels { get; set; }

        public string BlankName { get; set; }
    }
}
