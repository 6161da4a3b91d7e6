using Veltelix.TicketGenerator.Barcodes;

namespace Veltelix.TicketGenerator
{
	/// <summary>
	/// One element of a ticket layout; exactly one of Text, Barcode, QR and Image is set. X, Y and
	/// the sizes are millimetres, and values may hold {{Key}} placeholders for the ticket's data.
	/// </summary>
	public class Element
	{
		public double X { get; set; }

		public double Y { get; set; }

		public string Name { get; set; }

		public Orientation Orientation { get; set; }

		public TextElementData Text { get; set; }

		public BarcodeElementData Barcode { get; set; }

		public QRElementData QR { get; set; }

		public ImageElementData Image { get; set; }
	}

	/// <summary>
	/// Turns an element about its X, Y: VerticalDown reads top to bottom, VerticalUp bottom to top.
	/// </summary>
	public enum Orientation
	{
		Horizontal,
		VerticalDown,
		VerticalUp
	}

	public class TextElementData
	{
		public string Color { get; set; }

		public string Font { get; set; }

		public string Value { get; set; }

		/// <summary>Points.</summary>
		public double FontSize { get; set; }

		public bool IsBold { get; set; }

		public bool IsItalics { get; set; }

		public bool IsInCircle { get; set; }

		public int? MaxLineCount { get; set; }

		public double? MaxLineWidth { get; set; }
	}

	public class BarcodeElementData
	{
		public double Width { get; set; }

		public double Height { get; set; }

		public BarcodeType Type { get; set; }

		public string Value { get; set; }
	}

	public class QRElementData
	{
		public string Value { get; set; }

		public double Width { get; set; }
	}

	public class ImageElementData
	{
		public string Uri { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }
	}
}
