/*
 * Encodes a ticket link as a QR code drawn black on white and returns it as a rewound PNG stream.
 */
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Veltelix.TicketGenerator.QR
{
	public static class QRCodeHelper
	{
		public static Stream GetTicketQRCode(string data, int width)
		{
			var encoder = new QrEncoder();
			// EscapeDataString percent-encodes characters such as & or spaces, so data stays
			// inside the key parameter.
			var content = $"http://tickets.example/ct?key={Uri.EscapeDataString(data)}";
			var code = encoder.Encode(content);
			
			var ms = new MemoryStream();
			// QuietZoneModules.Zero draws no white margin around the code.
			var renderer = new GraphicsRenderer(new FixedCodeSize(width, QuietZoneModules.Zero), Brushes.Black, Brushes.White);
			renderer.WriteToStream(code.Matrix, ImageFormat.Png, ms);
			
			ms.Seek(0, SeekOrigin.Begin);
			return ms;
		}
	}
}
