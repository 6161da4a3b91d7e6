/*
 * Owns one background thread that keeps calling PrintingService.PrintImage while ready printers
 * remain and printing is not stopped; Start launches that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Veltelix.Booking.Core.Printing;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Logger;


namespace Veltelix.Booking.Core.Services
{
    /// <summary>
    /// Background thread that drives printing while any ticket printer is pending and printing is
    /// not stopped, and idles in 10 ms sleeps otherwise.
    /// </summary>
    public class TicketPrintingQueueService
    {
        /// <summary>
        /// Prevents a second Thread.Start, which would throw because a thread can be started only
        /// once.
        /// </summary>
        private bool _isStarted;
        private readonly Thread _serviceThread;
        private readonly TimeSpan Period = TimeSpan.FromMilliseconds(10);

        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, ITicketPrinter> _ticketPrintingDictionary;
        private readonly PrintingService _printService;

        public void Start()
        {
            if (!_isStarted)
            {
                _logger.WriteMessage("starting printing queue service");
                _serviceThread.Start();
                _isStarted = true;
            }
        }

        public TicketPrintingQueueService(ILogger logger,
            ConcurrentDictionary<string, ITicketPrinter> ticketPrintingDictionary, PrintingService printService)
        {
            _logger = logger;
            _ticketPrintingDictionary = ticketPrintingDictionary;
            _printService = printService;
            // IsBackground lets the process exit without waiting for this endless loop.
            _serviceThread = new Thread(ThreadAction) { IsBackground = true };
        }

        private void ThreadAction()
        {
            while(true)
            {
                // PrintImage may return without printing when the head ticket is not ready. In
                // that case it sleeps 50 ms itself, so this branch does not spin freely.
                if (_ticketPrintingDictionary.Count > 0 && !_printService.PrintingWasStopped)
                {
                    _printService.PrintImage();
                } 
                else
                {
                    Thread.Sleep((int)Period.TotalMilliseconds);
                }
            }
        }
    }
}
