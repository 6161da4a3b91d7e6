/*
 * Renders a string as a PNG barcode in memory, with a transparent background and no label,
 * choosing EAN-13 or Code 128 B from the enum. Generate encodes the image, writes it to a new
 * MemoryStream and rewinds it. The caller then owns the stream.
 */
using BarcodeLib;
using System;
using System.Drawing;
using System.IO;

namespace Veltelix.TicketGenerator.Barcodes
{
	public class BarcodeHelper
	{
		public static Stream Generate(BarcodeType barcodeType, string data, int width, int height)
		{
			// Data must not be null, because Trim is called on it.
			var cleanData = data.Trim();
			var barcode = new BarcodeLib.Barcode()
			{				
				BackColor = Color.Transparent,
				IncludeLabel = false,
				LabelPosition = LabelPositions.BOTTOMRIGHT,				
				LabelFont = new Font("PT-Sans", 12)
			};
			// The alignment is set before the image is drawn by Encode.
			barcode.Alignment = AlignmentPositions.LEFT;
			barcode.Encode(MapBarcodeType(barcodeType), cleanData, width, height);
			var ms = new MemoryStream();
			barcode.SaveImage(ms, SaveTypes.PNG);
			// The PNG is already written by now, so the font is no longer needed.
			barcode.LabelFont.Dispose();
			ms.Seek(0, SeekOrigin.Begin);
			return ms;
		}

		private static TYPE MapBarcodeType(BarcodeType barcodeType)
		{
			if (barcodeType == BarcodeType.Ean13)
			{
				return TYPE.EAN13;
			}
			// Every value other than Ean13, including Code128b, maps to Code 128 B.
			return TYPE.CODE128B;
		}
	}

	public enum BarcodeType
	{
		Code128b,
		Ean13
	}
}
