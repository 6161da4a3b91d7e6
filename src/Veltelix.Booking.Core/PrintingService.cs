/*
 * Runs ticket print jobs through a System.Drawing PrintDocument. Two shared structures feed it: an
 * ordered queue of ticket infos that fixes print order, and a dictionary keyed by ticket number
 * that receives each ticket's ITicketPrinter once it is ready. PrintImage starts a job only when
 * the queue head has its printer. OnPrintPage then fills each page with tickets, optionally
 * obtaining a blank from the server first, and raises state, completion and error events.
 * SetBsoConfig sets the allowed blank-number range, and the stop check latches a stop, raising
 * ReachedFinalBso, once the next number passes the final one.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Threading;
using Veltelix.Booking.Core.Events;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Helpers;
using Veltelix.Booking.Core.Model.DTO;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.VeltelixApi;
using Veltelix.Booking.Core.Services;
using Veltelix.Logger;

namespace Veltelix.Booking.Core
{
    public class PrintingService
    {
        /// <summary>
        /// When true, each ticket gets a blank from the server before it is drawn, and the blank
        /// numbers drive the stop check.
        /// </summary>
        public bool UseBookingShift { get; set; }
        /// <summary>
        /// Guards _doc's printer settings while SetPrinter replaces them and GetPrinterResolution
        /// reads them.
        /// </summary>
        private object _synchPrinterResolution = new object();
        private readonly ILogger _logger;
        private readonly PrintDocument _doc;
        /// <summary>
        /// Pages one job may print before it ends; remaining tickets start a new job from
        /// PrintImage. Defaults to 5 when max-page-per-printing is absent.
        /// </summary>
        private readonly int _maxPagePerPrinting;
        /// <summary>
        /// Counted per job, because OnBeginPrint and OnEndPrint reset it to zero.
        /// </summary>
        private int _currentPrintingPage;
        private readonly TicketRenderingConcurrentQueue _ticketRenderingQueue;
        private readonly ConcurrentDictionary<string, ITicketPrinter> _ticketPrintingDictionary;
        private readonly VeltelixBsoClient _veltelixBsoClient;
        /// <summary>
        /// Next expected blank number, compared against _finalBsoNumber by the stop check.
        /// </summary>
        private int? _currentBsoNumber;
        private int? _finalBsoNumber;
        /// <summary>
        /// Latched stop flag; once set, only SetBsoConfig clears it.
        /// </summary>
        private bool _printingWasStopped;

        public PrintingService(ILogger logger, ConcurrentDictionary<string, ITicketPrinter> ticketPrintingDictionary,
            TicketRenderingConcurrentQueue ticketRenderingQueue, string printerName, VeltelixBsoClient veltelixBsoClient)
        {
            _logger = logger;
            _ticketRenderingQueue = ticketRenderingQueue;
            _ticketPrintingDictionary = ticketPrintingDictionary;
            _veltelixBsoClient = veltelixBsoClient;
            _maxPagePerPrinting = ArgumentsInstanceManager.Instance.GetValue<int?>("max-page-per-printing", x => Convert.ToInt32(x)) ?? 5;
            _doc = new PrintDocument();
            _doc.DefaultPageSettings = new PageSettings()
            {
            };

            _doc.PrinterSettings.PrinterName = printerName;
            // StandardPrintController sends pages to the printer without a progress dialog.
            _doc.PrintController = new StandardPrintController();
            _doc.PrinterSettings.DefaultPageSettings.Color = false;
            _logger.Write("printer settings", GetPrinterSettingsForlogger(_doc.PrinterSettings));

            _logger.Write("printer resolution X", _doc.PrinterSettings.DefaultPageSettings.PrinterResolution.X);
            _logger.Write("printer resolution Y", _doc.PrinterSettings.DefaultPageSettings.PrinterResolution.Y);
            
            _doc.BeginPrint += OnBeginPrint;
            _doc.PrintPage += OnPrintPage;
            _doc.EndPrint += OnEndPrint;
        }

        private int GetResolution(string key)
        {
            // Returns 600 for either key.
            return 600;
        }

        public PResolution GetPrinterResolution()
        {
            lock (_synchPrinterResolution)
            {
                PResolution pResolution = new PResolution()
                {
                    PrinterResolutionX = _doc.PrinterSettings.DefaultPageSettings.PrinterResolution.X,
                    PrinterResolutionY = _doc.PrinterSettings.DefaultPageSettings.PrinterResolution.Y
                };

                // A negative axis is not a dots-per-inch figure, so both axes fall back together,
                // giving 600 by 600.
                if (pResolution.PrinterResolutionX < 0 || pResolution.PrinterResolutionY < 0)
                {
                    pResolution.PrinterResolutionX = GetResolution("Printer:ResolutionX");
                    pResolution.PrinterResolutionY = GetResolution("Printer:ResolutionY");
                }

                return pResolution;
            }
        }

        /// <summary>
        /// Hands out a printer only for the queue head. If the head's ticket number is in the
        /// dictionary, the printer is removed from it and the head is dequeued; otherwise null
        /// comes back and the caller waits. Tickets therefore print in queue order even when their
        /// printers arrive out of order.
        /// </summary>
        private ITicketPrinter GetTicketToRender()
        {
            ITicketPrinter ticketPrinter = null;

            try
            {
                PrintingTicketInfo printingTicketInfo;
                _ticketRenderingQueue.TryPeek(out printingTicketInfo);

                // Reached when the queue is empty. Like any failure in this try block, it surfaces
                // as the generic exception below, whose message replaces this one.
                if(printingTicketInfo == null)
                    throw new Exception("Очередь последовательной печати находится в повреженном состоянии. Очередь пуста, однако билет пришел на печать");

                var number = printingTicketInfo.Ticket.Number;

                if (_ticketPrintingDictionary.ContainsKey(number))
                {
                    ticketPrinter = _ticketPrintingDictionary[number];
                    ITicketPrinter _;
                    _ticketPrintingDictionary.TryRemove(number, out _);
                    // Dequeues the first item, which is the peeked one as long as this method is
                    // the only consumer.
                    _ticketRenderingQueue.TryDequeue(out printingTicketInfo);
                }
            }
            catch (Exception)
            {
                throw new Exception("error with serial printing queue");
            }
            return ticketPrinter;
        }

        /// <summary>
        /// Applies a new blank range. If printing is running and current exceeds final (for example
        /// 101 against 100), it raises ReachedFinalBso, stops printing and keeps the old values. A
        /// call made while stopped stores both values and clears the stop even for an out-of-range
        /// pair; the next stop check then catches that pair again.
        /// </summary>
        public void SetBsoConfig(int? currentBsoNumber, int? finalBsoNumber)
        {
            if (!_printingWasStopped)
            {
                // A null on either side makes the lifted comparison false, so a missing bound
                // never stops printing.
                if (currentBsoNumber > finalBsoNumber && currentBsoNumber.HasValue && finalBsoNumber.HasValue)
                {
                    RaiseReachedFinalBso();
                    _printingWasStopped = true;
                    return;
                }
            }
            _currentBsoNumber = currentBsoNumber;
            _finalBsoNumber = finalBsoNumber;
            _printingWasStopped = false;
        }

        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            // Checked first, so no ticket is drawn once printing is stopped.
            if (CheckPrintingStoppingCriteria())
            {
                e.HasMorePages = false;
                return;
            }

            var ticketsPrinted = 0;
            try
            {
                _currentPrintingPage++;
                // Read on every page, so a changed setting applies from the next page; the default
                // is one ticket per page.
                var ticketsPerPage = ArgumentsInstanceManager.Instance.GetValue<int?>("tickets-per-page", val => int.Parse(val)) ?? 1;

                //мм, полученные из api принтера
                float printableAreaX = UnitConverter.InchesToMillimeters(_doc.DefaultPageSettings.PrintableArea.X / 100);
                // PrintableArea is in hundredths of an inch: 25 becomes 0.25 inch, then 6.35 mm.
                float printableAreaY = UnitConverter.InchesToMillimeters(_doc.DefaultPageSettings.PrintableArea.Y / 100);

                float offsetX = ArgumentsInstanceManager.Instance.GetValue<float?>("offset-x", val => float.Parse(val)) ?? 0;
                float offsetY = ArgumentsInstanceManager.Instance.GetValue<float?>("offset-y", val => float.Parse(val)) ?? 0;
                float intervalBetweenTickets =
                    ArgumentsInstanceManager.Instance.GetValue<float?>("interval-between-tickets", val => float.Parse(val)) ?? 0;

                float actualX = offsetX - printableAreaX;
                // Subtracting the printable area's corner lets the offsets count from the sheet
                // edge, since the page's drawing origin sits at that corner. With offset-x 10 and
                // the corner at 6.35 mm, actualX is 3.65 mm.
                float actualY = offsetY - printableAreaY;

                //мм, полученные из аргументов командной строки
                //приводим их к пикселям
                actualX = UnitConverter.MillimetersToPixel(actualX, e.Graphics.DpiX);
                actualY = UnitConverter.MillimetersToPixel(actualY, e.Graphics.DpiY);

                var intervalBetweenTicketsPixels = UnitConverter.MillimetersToPixel(intervalBetweenTickets, e.Graphics.DpiY);
                ITicketPrinter ticketPrinter = null;
                // Having the stop check in the condition ends the page as soon as a blank pushes
                // the number past the final one.
                while (_ticketRenderingQueue.Count > 0 && ticketsPrinted < ticketsPerPage && !CheckPrintingStoppingCriteria())
                {
                    ticketPrinter = GetTicketToRender();
                    if (ticketPrinter == null)
                    {
                        // The head ticket's printer is not ready yet, so the page waits for it
                        // rather than skipping ahead.
                        Thread.Sleep(100);
                        continue;
                    }

                    // The blank is requested before drawing, so a ticket whose blank fails is never
                    // drawn on the page.
                    if (UseBookingShift)
                    {
                        VeltelixBso veltelixBso;
                        try
                        {
                           // Blocks the printing thread until the server answers.
                           // GetTicketToRender has already removed this ticket from the queue and
                           // the dictionary, so a failure here leaves it out of this job.
                           veltelixBso = _veltelixBsoClient.CreateBso(ticketPrinter.PrintingTicketInfo.Ticket.Id.Value).ConfigureAwait(false).GetAwaiter().GetResult();

                           // CreateBso returns null on gateway, request or client timeouts and on
                           // cancellation.
                           if(veltelixBso == null)
                               throw new Exception("Сервер превысил время ожидания ответа");
                        }
                        catch(Exception ex) 
                        {
                           throw new VeltelixException($"Ошибка присвоения БСО: {ex.Message}", ex);
                        }

                        // Stores the next expected number. Receiving blank 100 with final 100 sets
                        // 101, so the following stop check halts printing after this ticket.
                        _currentBsoNumber = veltelixBso.Number + 1;
                        ticketPrinter.PrintingTicketInfo.Ticket.BsoId = veltelixBso.Id;
                        ticketPrinter.PrintingTicketInfo.Ticket.BsoNumber = veltelixBso.Number;
                        ticketPrinter.PrintingTicketInfo.Ticket.Series = veltelixBso.Series;
                        // The ticket info carried by the state and completion events now holds the
                        // assigned blank.
                        ticketPrinter.PrintingTicketInfo.Ticket.UserOrderLastPrintTime = veltelixBso.CreationDate;
                    }

                    _logger.WriteMessage("printing document: drawing image");
                    RaiseOnStateChanged("отправка билета на печать", ticketPrinter.PrintingTicketInfo);
                    ticketPrinter.Render(new TicketPrintingContext()
                    {
                        Graphics = e.Graphics,
                        Index = ticketsPrinted,
                        X = actualX,
                        Y = actualY,
                        IntervalBetweenTickets = intervalBetweenTicketsPixels
                    });
                    _logger.WriteMessage("printing document: complete drawing");

                    // Raised after Render returns, even for a printer that draws nothing.
                    RaiseOnComplete(ticketPrinter.PrintingTicketInfo);
                    ticketsPrinted++;
                }

                //после отрисовки всех билетов проверяем остались ли билеты еще на печать
                //если нет - отключаем дальнейшую печать
                //если есть - даем соответствующую инструкцию движку печати если страниц меньше максимального количества за раз
                if (CheckPrintingStoppingCriteria())
                {
                    e.HasMorePages = false;
                }
                else if (_ticketPrintingDictionary.Count > 0)
                {
                    // Counts ready printers left in the dictionary. With the page cap at 5, page 5
                    // ends the job (5 < 5 is false), and the next job picks up the rest.
                    e.HasMorePages = _currentPrintingPage < _maxPagePerPrinting;
                }
                else
                {
                    e.HasMorePages = false;
                }
            }
            catch (VeltelixException ex)
            {
                // Cancel aborts the whole job, unless the page already holds tickets that got their
                // blanks: that page is printed and ends the job. VeltelixException carries a message
                // meant for the user, while other errors are shown as a generic text.
                e.Cancel = ticketsPrinted == 0;
                _logger.WriteException("printing document: error", ex);
                RaiseOnError(ex.Message);
            }

            catch (Exception ex)
            {
                // Any other failure, including the generic queue error, cancels the job and
                // reports a fixed message.
                e.Cancel = true;
                _logger.WriteException("printing document: error", ex);
                RaiseOnError("в процессе отправки билета на печати возникла ошибка");
            }
        }

        private void OnEndPrint(object sender, PrintEventArgs e)
        {
            _logger.WriteMessage("printing document: end print, cancel=" + e.Cancel);
            _currentPrintingPage = 0;
        }

        private void OnBeginPrint(object sender, PrintEventArgs e)
        {
            _logger.WriteMessage("printing document: begin");
            _currentPrintingPage = 0;
        }

        /// <summary>
        /// Builds an anonymous snapshot of the settings for the log only.
        /// </summary>
        private object GetPrinterSettingsForlogger(PrinterSettings settings)
        {
            return new
            {
                XResolution = settings.DefaultPageSettings.PrinterResolution.X,
                YResolution = settings.DefaultPageSettings.PrinterResolution.Y,
                HardMarginX = settings.DefaultPageSettings.HardMarginX,
                HardMarginY = settings.DefaultPageSettings.HardMarginY,
                Landspace = settings.DefaultPageSettings.Landscape,
                PaperSizeHeight = settings.DefaultPageSettings.PaperSize.Height,
                PaperSizeWidth = settings.DefaultPageSettings.PaperSize.Width,
                PaperName = settings.DefaultPageSettings.PaperSize.PaperName,
                PaperKind = settings.DefaultPageSettings.PaperSize.Kind,
                PrinterName = settings.PrinterName
            };
        }

        public event EventHandler<PrintErrorEventArgs> PrintError;
        public event EventHandler<PrintStateChanged> PrintStateChanged;
        public event EventHandler<PrintCompleteEventArgs> PrintComplete;
        public event EventHandler ReachedFinalBso;

        private void RaiseOnError(string message, string redirectUrl = null, PrintingTicketInfo ticket = null)
        {
            var handlers = PrintError;
            handlers?.Invoke(this, new PrintErrorEventArgs()
            {
                Message = message,
                RedirectUrl = redirectUrl,
                Ticket = ticket
            });
        }

        private void RaiseOnStateChanged(string state, PrintingTicketInfo printingTicketInfo)
        {
            var handler = PrintStateChanged;

            handler?.Invoke(this, new PrintStateChanged()
            {
                State = state,
                PrintingTicketInfo = printingTicketInfo
            });
        }

        private void RaiseOnComplete(PrintingTicketInfo printingTicketInfo)
        {
            var handler = PrintComplete;
            handler?.Invoke(this, new PrintCompleteEventArgs()
            {
                PrintingTicketInfo = printingTicketInfo
            });
        }

        private void RaiseReachedFinalBso()
        {
            ReachedFinalBso?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called in a loop by the queue thread. It starts a job only when the head ticket's
        /// printer is ready; _doc.Print runs BeginPrint, each PrintPage and EndPrint before
        /// returning. When the head is not ready, it sleeps 50 ms so the loop does not spin.
        /// </summary>
        public void PrintImage()
        {
            if(CheckPrintingStoppingCriteria())
            {
                return;
            }

            try
            {
                if (_ticketRenderingQueue.Count > 0)
                {
                    PrintingTicketInfo printingTicketInfo;
                    _ticketRenderingQueue.TryPeek(out printingTicketInfo);

                    var number = printingTicketInfo.Ticket.Number;

                    if (_ticketPrintingDictionary.ContainsKey(number))
                    {
                        _doc.Print();
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
            }

            catch (Win32Exception ex)
            {
                HandleWin32Exception(ex);
            }

            catch (Exception ex)
            {
                _logger.WriteException("Во время печати возникла ошибка", ex);
                RaiseOnError("Во время печати возникла ошибка");
            }
        }

        private void HandleWin32Exception(Win32Exception ex)
        {
            _logger.WriteMessage("во время печати возникла ошибка Win32Exception, NativeCode=" + ex.NativeErrorCode +
                                 " message='" + ex.Message + "'");
            // These two native codes get a message paired with a redirect URL so the user can pick
            // another printer; other codes get a generic message.
            if (ex.NativeErrorCode == 1905)
            {
                RaiseOnError("выбранный принтер был удален из системы и более не доступен, выбирети другой принтер", "/booking/printer".ToAbsoluteUrl());
                return;
            }

            if (ex.NativeErrorCode == 1906)
            {
                RaiseOnError("некорректное состояние принера, выбирите другой принтер", "/booking/printer".ToAbsoluteUrl());
                return;
            }

            RaiseOnError("во время печати возникла ошибка");
        }

        /// <summary>
        /// Replaces the page and printer settings under the lock, then logs the resulting
        /// resolution through GetPrinterResolution, which takes the same lock again.
        /// </summary>
        public void SetPrinter(string printerName)
        {
            _logger.WriteMessage("set printer to " + printerName);
            lock (_synchPrinterResolution)
            {
                _doc.DefaultPageSettings = new PageSettings()
                {
                };

                _doc.PrinterSettings.PrinterName = printerName;
                _doc.PrintController = new StandardPrintController();
                _doc.PrinterSettings.DefaultPageSettings.Color = false;
                _logger.Write("printer settings", GetPrinterSettingsForlogger(_doc.PrinterSettings));
            }

            var resolution = GetPrinterResolution();
            _logger.Write("Printer resolution X", resolution.PrinterResolutionX);
            _logger.Write("Printer resolution Y", resolution.PrinterResolutionY);
        }

        /// <summary>
        /// Has side effects. The first call that sees the next number past the final one latches
        /// _printingWasStopped and raises ReachedFinalBso; later calls return true through the flag
        /// without raising it again.
        /// </summary>
        private bool CheckPrintingStoppingCriteria()
        {
            if (_printingWasStopped)
            {
                return true;
            }
            else
            {
                if (_finalBsoNumber != null)
                {
                    if (_currentBsoNumber > _finalBsoNumber && _currentBsoNumber.HasValue && _finalBsoNumber.HasValue)
                    {
                        _printingWasStopped = true;
                        RaiseReachedFinalBso();
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Read by the queue thread to decide whether to call PrintImage.
        /// </summary>
        public bool PrintingWasStopped
        {
            get
            {
                return _printingWasStopped;
            }
        }
    }


    public class PResolution
    {
        public int PrinterResolutionX { get; set; }
        public int PrinterResolutionY { get; set; }
    }

    /// <summary>
    /// OnPrintPage shows this exception's message to the user as is, while the inner exception
    /// keeps the cause.
    /// </summary>
    public class VeltelixException : Exception
    {
        public VeltelixException(string message, Exception ex) : base(message, ex)
        {

        }
    }
}
