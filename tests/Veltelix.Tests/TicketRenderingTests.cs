/*
 * Draws ticket layouts with DrawingTicketPrinter onto bitmaps at 10 pixels per millimetre and
 * checks the drawings by decoding barcodes and QR codes with ZXing and by measuring the box of
 * dark pixels. Render serializes the layout first, so drawing always goes through
 * ElementsConfigSerializer. Other tests check, without drawing, that placeholders are filled
 * ignoring case and that the layout round-trips through snake_case JSON. The preview test draws
 * prepared elements over a faded blank image instead.
 */
using System;
using System.Collections;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.Services;
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Barcodes;
using Veltelix.TicketGenerator.Config;
using Veltelix.TicketGenerator.Config.Helpers;
using Xunit;
using ZXing;

namespace Veltelix.Tests
{
    public class TicketRenderingTests
    {
        /// <summary>
        /// All millimetre conversions here use this factor: Render sets the bitmap to 254 dpi,
        /// which is 10 pixels per millimetre, and DarkBox and Crop divide or multiply by it.
        /// </summary>
        private const float PxPerMm = 10;

        private static Element Text(string value, double x, double y, double? maxWidth = null, int? maxLines = null) => new Element
        {
            X = x, Y = y,
            Text = new TextElementData { Color = "Black", Font = "DejaVu Sans", FontSize = 10, Value = value, MaxLineWidth = maxWidth, MaxLineCount = maxLines }
        };

        private static Element Barcode(double x, double y, Orientation orientation = Orientation.Horizontal) => new Element
        {
            X = x, Y = y, Orientation = orientation,
            Barcode = new BarcodeElementData { Width = 60, Height = 15, Type = BarcodeType.Code128b, Value = "{{Barcode}}" }
        };

        // Draws the layout as the agent prints it: serialized, then DrawingTicketPrinter.Render on a
        // 150 x 140 mm bitmap, at 10 pixels per millimetre.
        private static Bitmap Render(string ticketJson, float calibrateX, params Element[] elements)
        {
            // The layout is 150 x 80 mm, but the bitmap is 140 mm tall, so vertical barcodes that
            // reach 130 mm still land on it.
            var layout = ElementsConfigSerializer.Serialize(new TicketRenderingConfig
            {
                Width = 150, Height = 80, CalibrateX = calibrateX, CalibrateY = 1, Elements = elements
            });
            var bitmap = new Bitmap(1500, 1400);
            bitmap.SetResolution(PxPerMm * 25.4f, PxPerMm * 25.4f);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // Ticket JSON keys are lower case while the layout uses capitalised placeholders;
                // they are matched ignoring case.
                new DrawingTicketPrinter(new PrintingTicketInfo(), layout, JsonToHashtableConverter.Parse(ticketJson))
                    .Render(new TicketPrintingContext { Graphics = g });
            }
            return bitmap;
        }

        // Bounding box of the dark pixels, in millimetres.
        private static RectangleF DarkBox(Bitmap bitmap)
        {
            // The starting values are left beyond any real pixel; right stays -1 when nothing is
            // darker than brightness 0.5, which returns an empty box.
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (var y = 0; y < bitmap.Height; y++)
                for (var x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            // Adding 1 to right and bottom counts the last pixel's full width: dark columns
            // 50..199 give 5.0 to 20.0 mm.
            return right < 0 ? RectangleF.Empty : RectangleF.FromLTRB(left / PxPerMm, top / PxPerMm, (right + 1) / PxPerMm, (bottom + 1) / PxPerMm);
        }

        /// <summary>
        /// Takes a region given in millimetres, so a code can be decoded on its own without nearby
        /// elements.
        /// </summary>
        private static Bitmap Crop(Bitmap bitmap, float x, float y, float width, float height) =>
            bitmap.Clone(new RectangleF(x * PxPerMm, y * PxPerMm, width * PxPerMm, height * PxPerMm), bitmap.PixelFormat);

        /// <summary>
        /// Limits ZXing to the expected format and returns null when nothing decodes.
        /// </summary>
        private static string Decode(Bitmap bitmap, BarcodeFormat format) =>
            new BarcodeReader { Options = { PossibleFormats = new[] { format }, TryHarder = true } }.Decode(bitmap)?.Text;

        [Fact]
        public void Render_DrawsTicketValuesIntoTheLayout()
        {
            var ticket = "{\"eventTitle\": \"Concert\", \"barcode\": \"001393420250\", \"qr\": \"ab&c d\"}";
            var bitmap = Render(ticket, 1,
                Text("{{EventTitle}}", 5, 5),
                Barcode(5, 40),
                new Element { X = 100, Y = 20, QR = new QRElementData { Width = 30, Value = "{{QR}}" } });

            // The crop windows hold each code with a 5 mm margin: the 60 x 15 mm barcode at (5,
            // 40), and the 30 mm QR at (100, 20).
            Assert.Equal("001393420250", Decode(Crop(bitmap, 0, 35, 75, 25), BarcodeFormat.CODE_128));
            // The QR holds the ticket's value percent-escaped inside a URL, so "&" and the space
            // appear as %26 and %20.
            Assert.Equal("http://tickets.example/ct?key=ab%26c%20d", Decode(Crop(bitmap, 95, 15, 40, 40), BarcodeFormat.QR_CODE));
            var text = DarkBox(Crop(bitmap, 0, 0, 90, 30));
            Assert.InRange(text.Left, 4.5f, 6f);
            Assert.InRange(text.Top, 4.5f, 7f);
        }

        [Fact]
        public void CreateFromImage_FadesBlankAndDrawsCalibratedElementsInMillimetres()
        {
            var blank = new Bitmap(1500, 700);
            using (var g = Graphics.FromImage(blank)) g.Clear(Color.Black);
            var qr = new Element { X = 100, Y = 20, QR = new QRElementData { Width = 30, Value = "{{QR}}" } };

            // With the two calibration arguments at 2, the QR placed at (100, 20) and 30 mm wide
            // is expected at (50, 10) mm and 15 mm square.
            var preview = (Bitmap)ImageDrawerHelper.CreateFromImage(blank, 0.3f, 150, new[] { ElementPrepareHelper.PrepareElement(qr, new PrintingTicket { QR = "7" }) }, 2, 2, true);

            Assert.Equal(150f, preview.Width / preview.HorizontalResolution * 25.4f, 1);
            // The black blank, faded with 0.3, must come out light grey with red between 170 and
            // 185, dark enough to stay visible but light enough that the QR still decodes.
            Assert.InRange(preview.GetPixel(5, 5).R, 170, 185);
            Assert.Equal("http://tickets.example/ct?key=7", Decode(preview, BarcodeFormat.QR_CODE));
            var box = DarkBox(preview);
            Assert.True(Math.Abs(box.Left - 50) < 0.5f && Math.Abs(box.Top - 10) < 0.5f && Math.Abs(box.Width - 15) < 0.5f && Math.Abs(box.Height - 15) < 0.5f, box.ToString());
        }

        [Theory]
        [InlineData("{{Age}}+", "16+")]
        [InlineData("{{Price}} / {{PRICE}}", "1.5 / 1.5")]
        [InlineData("[{{Missing}}]", "[]")]
        public void PrepareElement_FillsPlaceholdersIgnoringCase(string value, string expected)
        {
            // Ticket keys are lower case, so all three rows go through case-insensitive lookup,
            // and a missing key becomes an empty string.
            var ticket = JsonToHashtableConverter.Parse("{\"age\": 16, \"price\": 1.5}");
            var element = new Element { Text = new TextElementData { Value = value } };

            var prepared = element.PrepareElement(ticket);

            Assert.Equal(expected, prepared.Text.Value);
            // PrepareElement returns a new element and leaves the template's value unchanged, so
            // one layout can be reused for many tickets.
            Assert.Equal(value, element.Text.Value);
        }

        [Fact]
        public void Layout_RoundTripsThroughSnakeCaseNames()
        {
            var config = new TicketRenderingConfig
            {
                Width = 152.4f, CalibrateX = 1.02f, ShiftViewXInPixels = 7, BlankName = "b.png",
                Elements = new[] { Text("{{EventTitle}}", 1.5, 2, 40, 2), Barcode(3, 4, Orientation.VerticalDown) }
            };

            var json = ElementsConfigSerializer.Serialize(config);
            var back = ElementsConfigSerializer.Deserialize<TicketRenderingConfig>(json);

            var root = JObject.Parse(json);
            // The name for ShiftViewXInPixels is shift_view_xin_pixels, with "XIn" kept as one
            // word.
            Assert.Equal(7, (int)root["shift_view_xin_pixels"]);
            Assert.Equal(40, (double)root["elements"][0]["text"]["max_line_width"]);
            // JObject's indexer returns C# null only for a missing property, so a text element's
            // null barcode is left out of the JSON, not written as null.
            Assert.Null(root["elements"][0]["barcode"]);
            Assert.Equal(152.4f, back.Width);
            Assert.Equal("b.png", back.BlankName);
            var elements = new System.Collections.Generic.List<Element>(back.Elements);
            Assert.Equal(2, elements[0].Text.MaxLineCount);
            Assert.Equal(1.5, elements[0].X);
            Assert.Equal(Orientation.VerticalDown, elements[1].Orientation);
            Assert.Equal("{{Barcode}}", elements[1].Barcode.Value);
        }

        // A 60 x 15 mm barcode at (70, 70); VerticalDown turns it clockwise about that corner,
        // VerticalUp anticlockwise; calibration 2 halves the X of the corner and the width.
        [Theory]
        [InlineData(Orientation.Horizontal, 1, 70, 70, 130, 85)]
        [InlineData(Orientation.VerticalDown, 1, 55, 70, 70, 130)]
        [InlineData(Orientation.VerticalUp, 1, 70, 10, 85, 70)]
        [InlineData(Orientation.Horizontal, 2, 35, 70, 65, 85)]
        public void Render_PlacesTurnsAndCalibratesBarcode(Orientation orientation, float calibrateX, float left, float top, float right, float bottom)
        {
            // Worked cases: a horizontal barcode spans 70..130 by 70..85 mm. VerticalDown swaps
            // the sides to 15 wide leftward and 60 down, giving 55..70 by 70..130. CalibrateX 2
            // gives 35..65 by 70..85.
            var box = DarkBox(Render("{\"barcode\": \"12345\"}", calibrateX, Barcode(70, 70, orientation)));

            // Inside the turned box and filling most of it: the bars stop short where whole-pixel
            // modules leave a remainder at the end of the code.
            Assert.True(RectangleF.FromLTRB(left - 0.5f, top - 0.5f, right + 0.5f, bottom + 0.5f).Contains(box), box.ToString());
            // The dark box must fill more than 85% of each side of the expected box.
            Assert.True(box.Width > 0.85f * (right - left) && box.Height > 0.85f * (bottom - top), box.ToString());
        }

        [Fact]
        public void Render_WrapsTextToMaxLineWidthAndCutsAtMaxLineCount()
        {
            var words = "один два три четыре пять шесть семь восемь девять десять одиннадцать двенадцать";
            // Without a width limit the words stay on one line more than 60 mm wide and under 6 mm
            // tall. With 40 mm they wrap to lines taller than 12 mm in all. A two-line cap keeps
            // the height between 5 and 10 mm.
            var free = DarkBox(Render("{}", 1, Text(words, 5, 5)));
            var twoLines = DarkBox(Render("{}", 1, Text(words, 5, 5, 40)));
            var limited = DarkBox(Render("{}", 1, Text(words, 5, 5, 40, 2)));

            Assert.True(free.Width > 60 && free.Height < 6, free.ToString());
            Assert.True(twoLines.Width <= 40 && twoLines.Height > 12, twoLines.ToString());
            Assert.True(limited.Width <= 40 && limited.Height > 5 && limited.Height < 10, limited.ToString());
        }
    }
}
