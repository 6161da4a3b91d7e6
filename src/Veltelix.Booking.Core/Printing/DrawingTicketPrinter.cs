/*
 * Draws one ticket onto a print page's Graphics from a serialized layout. The layout is parsed
 * once. Each Render call shifts the origin to the ticket's slot on the page, writes the current
 * print date and time into the model, prepares every layout element against that model and hands
 * it to an ImageDrawer. It then restores the earlier transform.
 */
using System.Collections;
using System.Drawing.Drawing2D;

using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Helpers;
using Veltelix.Booking.Core.Services;
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Config;

namespace Veltelix.Booking.Core.Printing
{
    public class DrawingTicketPrinter : ITicketPrinter
    {
        private readonly PrintingTicketInfo _printingTicketInfo;
        private readonly TicketRenderingConfig _ticketPrintingConfig;
        private readonly Hashtable _printingTicketModel;
        
        public DrawingTicketPrinter(PrintingTicketInfo printingTicketInfo, string ticketPrintingConfig,
            Hashtable printingTicketModel)
        {
            _printingTicketInfo = printingTicketInfo;
            // Parsed here, so a malformed layout string fails at construction rather than at print
            // time.
            _ticketPrintingConfig = ElementsConfigSerializer.Deserialize<TicketRenderingConfig>(ticketPrintingConfig);
            _printingTicketModel = printingTicketModel;
        }

        public PrintingTicketInfo PrintingTicketInfo
        {
            get 
            {
                return
                _printingTicketInfo;
            }
        }

        public void Render(TicketPrintingContext ctx)
        {
            // KX and KY are reciprocals of the calibration factors; for example, CalibrateX 1.25
            // gives KX 0.8.
            var drawer = new ImageDrawer(ctx.Graphics)
            {
                KX = 1f / _ticketPrintingConfig.CalibrateX,
                KY = 1f / _ticketPrintingConfig.CalibrateY,
                BarcodeScale = ArgumentsInstanceManager.Instance.GetValue<int?>("barcode-scale", str => int.Parse(str)),
            };

            Matrix savedTransform = ctx.Graphics.Transform;
           
            float dotsPerMillimeter = ctx.Graphics.DpiX / 25.4f;

            float actualX = ctx.X / dotsPerMillimeter;
            // Tickets stack downward. With DpiX 254 (10 dots per mm), Y 50, Index 2, a layout
            // Height of 80 and an interval of 30 dots, this gives 5 + 160 + 6 = 171.
            float actualY = ctx.Y / dotsPerMillimeter + ctx.Index * _ticketPrintingConfig.Height + ctx.Index * ctx.IntervalBetweenTickets / dotsPerMillimeter;


            ctx.Graphics.TranslateTransform(actualX, actualY);

            System.DateTime now = System.DateTime.Now;
            // Writes into the Hashtable handed to the constructor, so the caller's model also sees
            // these keys.
            _printingTicketModel["printDate"] = now.ToString("yyy.MM.dd");
            _printingTicketModel["printTime"] = now.ToString("HH:mm");

            foreach (var element in _ticketPrintingConfig.Elements)
            {
                var preparedElement = element.PrepareElement(_printingTicketModel);
                drawer.Draw(preparedElement);
            }

            // Restoring the saved transform stops the next ticket on the same page from inheriting
            // this ticket's translation.
            ctx.Graphics.Transform = savedTransform;
        }
    }
}
