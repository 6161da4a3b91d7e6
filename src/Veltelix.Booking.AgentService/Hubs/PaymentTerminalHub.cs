/*
 * Exposes the payment terminal to SignalR clients. Each hub method forwards to
 * Application.Instance.PaymentTerminalService and rethrows any failure as a HubException that
 * carries only the original message, so a caller receives the error text instead of a generic hub
 * error.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Veltelix.Booking.PaymentTerminal.Models;

namespace Veltelix.Booking.AgentService.Hubs
{
    public class PaymentTerminalHub : Hub
    {
        public PayResponse Pay(PayRequest request)
        {
            try
            {
                return Application.Instance.PaymentTerminalService.Pay(request);
            }
            catch (Exception ex)
            {
                // HubException keeps the message but not the inner exception or its stack trace;
                // those exist only on the server side.
                throw new HubException(ex.Message);
            }
        }

        public RefundResponse Refund(RefundRequest request)
        {
            try
            {
                return Application.Instance.PaymentTerminalService.Refund(request);
            }
            catch (Exception ex)
            {
                throw new HubException(ex.Message);
            }
        }

        public void CloseShift(CloseShiftRequest request)
        {
            try
            {
                Application.Instance.PaymentTerminalService.CloseShift();
            }
            catch (Exception ex)
            {
                throw new HubException(ex.Message);
            }
        }
    }
}
