using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using Veltelix.TicketGenerator.Barcodes;
using Veltelix.TicketGenerator.QR;

namespace Veltelix.TicketGenerator
{
	/// <summary>
	/// Draws layout elements onto a Graphics in millimetres. KX and KY stretch the layout along the
	/// page axes (the calibration); BarcodeScale is how many device pixels one pixel of a barcode or
	/// QR raster takes, 1 when not set.
	/// </summary>
	public class ImageDrawer
	{
		private readonly Graphics _graphics;

		public ImageDrawer(Graphics graphics)
		{
			_graphics = graphics;
			_graphics.PageUnit = GraphicsUnit.Millimeter;
		}

		public float KX { get; set; } = 1;

		public float KY { get; set; } = 1;

		public int? BarcodeScale { get; set; }

		/// <summary>
		/// Places the element's top-left corner at X, Y and turns it about that point.
		/// </summary>
		public void Draw(Element element)
		{
			var state = _graphics.Save();
			// Millimetres go into the transform and the page takes device pixels, the one page
			// unit that Mono draws text paths and images alike in.
			_graphics.PageUnit = GraphicsUnit.Pixel;
			_graphics.MultiplyTransform(new Matrix(_graphics.DpiX / 25.4f, 0, 0, _graphics.DpiY / 25.4f, 0, 0), MatrixOrder.Append);
			_graphics.TranslateTransform((float)element.X * KX, (float)element.Y * KY);
			_graphics.ScaleTransform(KX, KY);
			_graphics.RotateTransform(element.Orientation == Orientation.VerticalDown ? 90 : element.Orientation == Orientation.VerticalUp ? -90 : 0);
			if (element.Text != null)
			{
				DrawText(element.Text);
			}
			else if (element.Barcode != null)
			{
				var barcode = element.Barcode;
				using (var stream = BarcodeHelper.Generate(barcode.Type, barcode.Value, ToPixels(barcode.Width), ToPixels(barcode.Height)))
				{
					DrawRaster(Image.FromStream(stream), barcode.Width, barcode.Height);
				}
			}
			else if (element.QR != null)
			{
				using (var stream = QRCodeHelper.GetTicketQRCode(element.QR.Value, ToPixels(element.QR.Width)))
				{
					DrawRaster(Image.FromStream(stream), element.QR.Width, element.QR.Width);
				}
			}
			else if (element.Image != null)
			{
				using (var image = LoadImage(element.Image.Uri))
				{
					_graphics.DrawImage(image, 0, 0, (float)element.Image.Width, (float)element.Image.Height);
				}
			}
			_graphics.Restore(state);
		}

		/// <summary>
		/// The text goes in as a path, laid out in hundredths of a millimetre: Mono sizes drawn
		/// strings by the device, and paths as the geometry they are. MaxLineWidth wraps the lines
		/// and MaxLineCount keeps only the first lines; one left unset leaves that side of the
		/// layout box unbounded (a zero side). The circle passes through the corners of the ink.
		/// </summary>
		private void DrawText(TextElementData text)
		{
			_graphics.ScaleTransform(0.01f, 0.01f);
			var style = (text.IsBold ? FontStyle.Bold : FontStyle.Regular) | (text.IsItalics ? FontStyle.Italic : FontStyle.Regular);
			using (var family = new FontFamily(text.Font))
			using (var path = new GraphicsPath())
			using (var brush = new SolidBrush(ColorTranslator.FromHtml(text.Color)))
			using (var format = new StringFormat(StringFormatFlags.LineLimit))
			{
				var emSize = (float)text.FontSize * 2540 / 72;
				var lineHeight = emSize * family.GetLineSpacing(style) / family.GetEmHeight(style);
				var box = new RectangleF(0, 0, (float)(text.MaxLineWidth * 100 ?? 0), (text.MaxLineCount + 0.5f) * lineHeight ?? 0);
				path.AddString(text.Value, family, (int)style, emSize, box, format);
				_graphics.FillPath(brush, path);
				if (text.IsInCircle)
				{
					// A 0.3 mm ring filled as a path, for the same reason.
					var ink = path.GetBounds();
					var radius = (float)Math.Sqrt(ink.Width * ink.Width + ink.Height * ink.Height) / 2;
					using (var ring = new GraphicsPath())
					{
						ring.AddEllipse(ink.X + ink.Width / 2 - radius - 15, ink.Y + ink.Height / 2 - radius - 15, 2 * radius + 30, 2 * radius + 30);
						ring.AddEllipse(ink.X + ink.Width / 2 - radius + 15, ink.Y + ink.Height / 2 - radius + 15, 2 * radius - 30, 2 * radius - 30);
						_graphics.FillPath(brush, ring);
					}
				}
			}
		}

		/// <summary>
		/// A negative width or height (a barcode dragged left or up in TicketMaker) extends the box
		/// the other way from X, Y without mirroring the code.
		/// </summary>
		private void DrawRaster(Image image, double width, double height)
		{
			using (image)
			{
				var interpolation = _graphics.InterpolationMode;
				_graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				_graphics.DrawImage(image, new RectangleF((float)Math.Min(0, width), (float)Math.Min(0, height), (float)Math.Abs(width), (float)Math.Abs(height)));
				_graphics.InterpolationMode = interpolation;
			}
		}

		private int ToPixels(double millimetres)
		{
			return Math.Max(1, (int)Math.Round(Math.Abs(millimetres) * _graphics.DpiX / 25.4 / (BarcodeScale ?? 1)));
		}

		private static Image LoadImage(string uri)
		{
			var address = new Uri(uri, UriKind.RelativeOrAbsolute);
			if (address.IsAbsoluteUri && !address.IsFile)
			{
				using (var client = new WebClient())
				{
					return Image.FromStream(new MemoryStream(client.DownloadData(address)));
				}
			}
			return Image.FromFile(address.IsAbsoluteUri ? address.LocalPath : uri);
		}
	}
}
