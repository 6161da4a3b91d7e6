/*
 * Static facade for the ticket printing side of the agent: printer selection, the booking-shift
 * flag, the BSO range, the API token, cancellation and ticket submission, each forwarding to
 * services on Application.Instance. The selected printer name is kept in a static field that
 * starts as the system default printer; SetPrinter updates that field before passing the name to
 * the print service. StartTicketPrinting turns each incoming ticket into a PrintingTicketInfo. It
 * puts that info in the rendering queue and a DrawingTicketPrinter in the printing dictionary
 * keyed by ticket number. GetUnprintedTicketCount reports the size of that dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using Veltelix.Booking.AgentService.Helpers;
using Veltelix.Booking.AgentService.Models;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Model.DTO;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.Services;
using Veltelix.TicketGenerator.Config.Helpers;

namespace Veltelix.Booking.AgentService.Controllers
{
    public static class PrintingController
    {
        /// <summary>
        /// Read from a fresh PrinterSettings when the type initializes. GetSelectedPrinter returns
        /// this field, not a value read back from the print service.
        /// </summary>
        private static string _currentPrinterName = new PrinterSettings().PrinterName; // default printer    
       
        /// <summary>
        /// Set to true only by SetToken and never set back to false in this class.
        /// </summary>
        public static bool TokenIsset { get; private set; }

        public static string[] GetPrinters()
        {
            try
            {
                // InstalledPrinters is a non-generic collection of names, so Cast<string> is
                // needed before ToArray. On any exception the error is logged and an empty array
                // is returned, so callers cannot tell a failure from having no printers.
                return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            }
            catch (Exception ex)
            {
                Application.Instance.Logger.WriteException("error in 'get installed printers'", ex);
                return new string[0];
            }
        }

        public static bool IsUsingBookingShiftRightNow()
        {
            return Application.Instance.PrintService.UseBookingShift;
        }

	    public static void SetBookingShiftSetting(bool useBookingShift)
	    {
            Application.Instance.PrintService.UseBookingShift = useBookingShift;
	        Application.Instance.Logger.Write(string.Format("PrintService.UseBookingShift flag is set to {0}", useBookingShift));
	    }

	    public static string GetSelectedPrinter()
        {
            return _currentPrinterName;
        }

        public static void SetPrinter(string printerName)
        {
            Application.Instance.Logger.Write("Changing current printer to " + printerName);
            _currentPrinterName = printerName;
            Application.Instance.PrintService.SetPrinter(_currentPrinterName);
        }

        public static void SetBsoConfig(SetConfigModel model)
        {
            Application.Instance.PrintService.SetBsoConfig(model.CurrentBsoNumber, model.FinalBsoNumber);
        }

        public static void SetToken(string token)
        {
            // The token goes to the API client first and then to log delivery. TokenIsset is set
            // only after both calls return, so an exception in either one leaves it false.
            Application.Instance.VeltelixClient.SetToken(token);
            Application.Instance.SetTokenForLogsDelivery(token);
            TokenIsset = true;
        }

        public static void CancelPrinting()
        {
            Application.Instance.CancelPrinting();
        }
        public static int GetUnprintedTicketCount()
        {
            // Counts the entries in the shared dictionary that StartTicketPrinting fills, keyed by
            // ticket number.
            return Application.Instance.TicketPrintingDictionary.Count;
        }

        public static void StartTicketPrinting(IEnumerable<GetTicketsForNativePrintingOrderedTicketVM> tickets)
        {
             // tickets is enumerated here and again by the loop, so a lazily produced sequence is
             // evaluated twice.
             Application.Instance.Logger.Write($"Got {tickets.Count()} tickets. Printing...");          
            // Tickets are handled in OrderNumber order, so the rendering queue receives them in
            // that order whatever order the caller used.
            foreach (var ticket in tickets.OrderBy(x => x.OrderNumber))
            {
                // The ticket payload is turned into a string and parsed into a hashtable. Title,
                // number, type, seat, series and order id come from it, while the BSO number and
                // id, the ticket id and the last print time come from the view model itself.
                var ticketHashtable = new HashtableWrapper(JsonToHashtableConverter.Parse(ticket.Ticket.ToString()));
                var printingTicketInfo = new PrintingTicketInfo
                {                    
                    Event = new PrintingTicketInfo.EventInfo
                    {
                        Title = ticketHashtable.GetString("EventTitle")
                    },
                    Ticket = new PrintingTicketInfo.TicketInfo
                    {
                        Number = ticketHashtable.GetString("Number"),
                        Title = ticketHashtable.GetString("TypeTitle"),
                        SeatInfo = ticketHashtable.GetString("SeatInfo"),
                        BsoNumber = ticket.BsoNumber,
                        UserOrderId = ticketHashtable.GetInt("UserOrderId"),
                        Series = ticketHashtable.GetString("Series"),
                        UserOrderLastPrintTime = ticket.UserOrderLastPrintTime,
                        Id = ticket.Id,
                        BsoId = ticket.BsoId
                    }
                };
                Application.Instance.TicketRenderingQueue.Enqueue(printingTicketInfo);
                // TryAdd does not overwrite: if a second ticket has a Number already present, the
                // dictionary keeps the first printer, although the second info was still enqueued
                // above.
                Application.Instance.TicketPrintingDictionary.TryAdd(ticketHashtable.GetString("Number"),                    
                     new DrawingTicketPrinter(
                        printingTicketInfo, ticket.PrintingConfiguration, ticketHashtable.Hashtable));
            }

            // Checked once the whole batch is queued, so the final-BSO event is raised once for a
            // batch that arrives while printing is stopped.
            if (Application.Instance.PrintService.PrintingWasStopped)
            {
                // In the code shown this call only writes a log entry.
                StateSynchronizationController.RaiseReachedFinalBsoEvent();
            }
        }
    }
}
