/*
 * Collects agent events in a static concurrent queue and hands them to the client through
 * Heartbeat, which drains the queue. Each On... handler wraps its event data in a StateSynchModel
 * with a type string, logs it as JSON and enqueues it, so Heartbeat returns events in the order
 * they were enqueued. Heartbeat also records the time of the latest request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FluentValidation;
using Veltelix.Booking.AgentService.Helpers;
using Veltelix.Booking.AgentService.Models;
using Veltelix.Booking.Core.Events;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Services;
using Veltelix.Booking.ReceiptPrintingService.Models;
using Veltelix.Booking.ReceiptPrintingService.Validators;

namespace Veltelix.Booking.AgentService.Controllers
{
    public static class StateSynchronizationController
    {
        /// <summary>
        /// DateTime.MinValue until the first Heartbeat, then the local time of the most recent one.
        /// </summary>
        private static DateTime _lastHeartbeatRequest = DateTime.MinValue;
        private static readonly ConcurrentQueue<StateSynchModel> _eventQueue = new ConcurrentQueue<StateSynchModel>();
        public static IEnumerable<StateSynchModel> Heartbeat()
        {
            _lastHeartbeatRequest = DateTime.Now;
            var events = new List<StateSynchModel>();
            // Another thread can empty the queue between the IsEmpty check and TryDequeue, which
            // leaves model null; the null check drops that case. Each event is handed to only one
            // Heartbeat caller.
            while (!_eventQueue.IsEmpty)
            {
                StateSynchModel model;
                _eventQueue.TryDequeue(out model);
                if (model != null)
                {
                    events.Add(model);
                }
            }
            return events;
        }

        private static void LogEvent(StateSynchModel e)
        {
            Application.Instance.Logger.WriteMessage($"{JsonHelper.Serialize(e)}");
        }
        private static void EnqueueStatus(StateSynchModel e)
        {
            _eventQueue.Enqueue(e);
        }
        public static void OnPutMessage(object sender, EventArgs message)
        {
            var model = new StateSynchModel()
            {
                Type = nameof(OnPutMessage),
                Data = message
            };
            LogEvent(model);
            EnqueueStatus(model);
        }
        /// <summary>
        /// The type string is the name of the args type, "PrintStateChanged", while the other
        /// handlers use string literals.
        /// </summary>
        public static void OnPrintStateChanged(object sender, PrintStateChanged e)
        {
            var model = new StateSynchModel()
            {
                Type = nameof(PrintStateChanged),
                Data = new
                {
                    status = e.State,
                    data = e.PrintingTicketInfo
                }
            };
            LogEvent(model);
            EnqueueStatus(model);
        }

        public static void OnPrintError(object sender, PrintErrorEventArgs e)
        {
            var model = new StateSynchModel()
            {
                Type = "PrintError",
                Data = new
                {
                    message = e.Message,
                    redirectUrl = e.RedirectUrl ?? string.Empty,
                    data = e.Ticket
                }
            };
            LogEvent(model);
            EnqueueStatus(model);
        }
        public static void OnPrintReceiptError(object sender, ServiceErrorEventArgs e)
        {
            var model = new StateSynchModel()
            {
                Type = "KktError",
                Data = new
                {
                    message = e.Message,
                }
            };
            LogEvent(model);
            EnqueueStatus(model);
        }
        public static void OnPrintComplete(object sender, PrintCompleteEventArgs e)
        {
            var model = new StateSynchModel()
            {
                Type = "PrintComplete",
                Data = e.PrintingTicketInfo
            };
            LogEvent(model);
            EnqueueStatus(model);
        }
        public static void OnReachedFinalBso(object sender, EventArgs e)
        {
            var model = new StateSynchModel()
            {
                Type = "ReachedFinalBso",
                Data = null
            };

            LogEvent(model);
            EnqueueStatus(model);
            // Called after the event is queued; in this class it only writes a log entry.
            RaiseReachedFinalBsoEvent();
        }

        public static void RaiseReachedFinalBsoEvent()
        {
            Application.Instance.Logger.Write(new
            {
                msg = "RaiseReachedFinalBsoEvent()"
            });
        }
    }
}
