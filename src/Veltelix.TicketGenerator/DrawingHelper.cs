using System.Drawing;

namespace Veltelix.TicketGenerator
{
	public static class DrawingHelper
	{
		/// <summary>
		/// Draws a line every 10 layout millimetres across the whole Graphics, calibrated as
		/// ImageDrawer draws elements (a line every 10 / scale mm), so that an element at a
		/// multiple of 10 mm sits on a line.
		/// </summary>
		public static void DrawCalibrationLines(Graphics graphics, float scaleX, float scaleY)
		{
			graphics.PageUnit = GraphicsUnit.Millimeter;
			var bounds = graphics.VisibleClipBounds;
			using (var pen = new Pen(Color.Red, 0.2f))
			{
				for (var i = 0; i * 10 / scaleX <= bounds.Right; i++)
				{
					graphics.DrawLine(pen, i * 10 / scaleX, bounds.Top, i * 10 / scaleX, bounds.Bottom);
				}
				for (var i = 0; i * 10 / scaleY <= bounds.Bottom; i++)
				{
					graphics.DrawLine(pen, bounds.Left, i * 10 / scaleY, bounds.Right, i * 10 / scaleY);
				}
			}
		}
	}
}
