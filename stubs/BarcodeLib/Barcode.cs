// Stand-in for BarcodeLib (not served by any registry here): the members that
// Veltelix.TicketGenerator's BarcodeHelper calls. ZXing.Net encodes the data; the bars are drawn
// here in whole-pixel modules over BackColor, from the left edge. The label is not drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.Common;

namespace BarcodeLib
{
	public enum TYPE { EAN13, CODE128B }

	public enum LabelPositions { BOTTOMRIGHT }

	public enum AlignmentPositions { LEFT }

	public enum SaveTypes { PNG }

	public class Barcode
	{
		private BitMatrix _bars;
		private int _width;
		private int _height;

		public Color BackColor { get; set; } = Color.White;

		public bool IncludeLabel { get; set; }

		public LabelPositions LabelPosition { get; set; }

		public Font LabelFont { get; set; }

		public AlignmentPositions Alignment { get; set; }

		/// <summary>Throws on data the symbology rejects (EAN-13 takes 12 or 13 digits).</summary>
		public void Encode(TYPE type, string data, int width, int height)
		{
			var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 0 } };
			if (type == TYPE.CODE128B)
				hints[EncodeHintType.CODE128_FORCE_CODESET_B] = true;
			_bars = new MultiFormatWriter().encode(data, type == TYPE.EAN13 ? BarcodeFormat.EAN_13 : BarcodeFormat.CODE_128, 0, 1, hints);
			_width = width;
			_height = height;
		}

		/// <summary>A width x height image; a width narrower than the code widens it to one pixel per module.</summary>
		public void SaveImage(Stream stream, SaveTypes type)
		{
			var module = Math.Max(1, _width / _bars.Width);
			using (var bitmap = new Bitmap(Math.Max(_width, _bars.Width), _height, PixelFormat.Format32bppArgb))
			using (var g = Graphics.FromImage(bitmap))
			{
				g.Clear(BackColor);
				for (var x = 0; x < _bars.Width; x++)
					if (_bars[x, 0])
						g.FillRectangle(Brushes.Black, x * module, 0, module, _height);
				bitmap.Save(stream, ImageFormat.Png);
			}
		}
	}
}
