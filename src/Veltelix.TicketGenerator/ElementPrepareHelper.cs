using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Veltelix.TicketGenerator
{
	public static class ElementPrepareHelper
	{
		private static readonly Regex Placeholder = new Regex(@"\{\{(\w+)\}\}");

		/// <summary>
		/// Returns a copy of the element with each {{Key}} replaced by the ticket's value for Key,
		/// matched ignoring case; a key the ticket lacks gives an empty string.
		/// </summary>
		public static Element PrepareElement(this Element element, Hashtable ticket)
		{
			Func<string, string> fill = value => value == null ? null : Placeholder.Replace(value, m =>
			{
				var key = ticket.Keys.OfType<string>().FirstOrDefault(k => string.Equals(k, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
				return key == null ? "" : Convert.ToString(ticket[key], CultureInfo.InvariantCulture);
			});
			var text = element.Text;
			var barcode = element.Barcode;
			return new Element
			{
				X = element.X,
				Y = element.Y,
				Name = element.Name,
				Orientation = element.Orientation,
				Text = text == null ? null : new TextElementData
				{
					Color = text.Color, Font = text.Font, FontSize = text.FontSize, IsBold = text.IsBold, IsItalics = text.IsItalics,
					IsInCircle = text.IsInCircle, MaxLineCount = text.MaxLineCount, MaxLineWidth = text.MaxLineWidth, Value = fill(text.Value)
				},
				Barcode = barcode == null ? null : new BarcodeElementData { Width = barcode.Width, Height = barcode.Height, Type = barcode.Type, Value = fill(barcode.Value) },
				QR = element.QR == null ? null : new QRElementData { Width = element.QR.Width, Value = fill(element.QR.Value) },
				Image = element.Image == null ? null : new ImageElementData { Width = element.Image.Width, Height = element.Image.Height, Uri = fill(element.Image.Uri) }
			};
		}

		/// <summary>
		/// The same from a PrintingTicket, whose property names are the keys.
		/// </summary>
		public static Element PrepareElement(Element element, PrintingTicket ticket)
		{
			var values = new Hashtable();
			foreach (var property in typeof(PrintingTicket).GetProperties())
			{
				values[property.Name] = property.GetValue(ticket);
			}
			return element.PrepareElement(values);
		}
	}
}
