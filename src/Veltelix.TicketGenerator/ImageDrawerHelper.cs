using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Veltelix.TicketGenerator
{
	public static class ImageDrawerHelper
	{
		/// <summary>
		/// The TicketMaker preview: a copy of the blank, faded to opacity over white, with its
		/// resolution set so that its width measures blankWidth millimetres, and the elements drawn
		/// over it. With applyCalibration the elements take the layout's calibration (1 / scale) as
		/// DrawingTicketPrinter prints them; without it they stay at their layout millimetres.
		/// </summary>
		public static Image CreateFromImage(Image blank, float opacity, float blankWidth, IEnumerable<Element> elements,
			float scaleX, float scaleY, bool applyCalibration)
		{
			var dpi = blank.Width / (blankWidth / 25.4f);
			var result = new Bitmap(blank.Width, blank.Height);
			result.SetResolution(dpi, dpi);
			using (var graphics = Graphics.FromImage(result))
			using (var attributes = new ImageAttributes())
			{
				graphics.Clear(Color.White);
				attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
				graphics.DrawImage(blank, new Rectangle(0, 0, blank.Width, blank.Height), 0, 0, blank.Width, blank.Height, GraphicsUnit.Pixel, attributes);
				var drawer = new ImageDrawer(graphics)
				{
					KX = applyCalibration ? 1 / scaleX : 1,
					KY = applyCalibration ? 1 / scaleY : 1
				};
				foreach (var element in elements)
				{
					drawer.Draw(element);
				}
			}
			return result;
		}
	}
}
