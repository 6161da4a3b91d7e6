// Stand-in for Gma.QrCodeNet (QrCode.Net, not served by any registry here): the members that
// Veltelix.TicketGenerator's QRCodeHelper calls, encoding the QR code with ZXing.Net.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Gma.QrCodeNet.Encoding
{
	public class QrCode
	{
		/// <summary>One entry per module, dark = true, with no quiet zone.</summary>
		public BitMatrix Matrix { get; set; }
	}

	public class QrEncoder
	{
		public QrCode Encode(string content)
		{
			var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 0 }, { EncodeHintType.CHARACTER_SET, "UTF-8" } };
			return new QrCode { Matrix = new QRCodeWriter().encode(content, BarcodeFormat.QR_CODE, 0, 0, hints) };
		}
	}
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
	public enum QuietZoneModules { Zero }

	public class FixedCodeSize
	{
		public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZone)
		{
			Width = qrCodeWidth;
		}

		public int Width { get; }
	}

	public class GraphicsRenderer
	{
		private readonly FixedCodeSize _size;
		private readonly Brush _dark;
		private readonly Brush _light;

		public GraphicsRenderer(FixedCodeSize size, Brush dark, Brush light)
		{
			_size = size;
			_dark = dark;
			_light = light;
		}

		/// <summary>Paints the modules into a square image of the fixed width.</summary>
		public void WriteToStream(BitMatrix matrix, ImageFormat format, Stream stream)
		{
			var width = _size.Width;
			using (var bitmap = new Bitmap(width, width))
			using (var g = Graphics.FromImage(bitmap))
			{
				g.FillRectangle(_light, 0, 0, width, width);
				var module = (float)width / matrix.Width;
				for (var y = 0; y < matrix.Height; y++)
					for (var x = 0; x < matrix.Width; x++)
						if (matrix[x, y])
							g.FillRectangle(_dark, x * module, y * module, module, module);
				bitmap.Save(stream, format);
			}
		}
	}
}
