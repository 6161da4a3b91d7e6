/*
 * Ties the service lifecycle to the agent. Constructing Runner already starts the ticket printing
 * queue, the receipt printing service and the payment terminal service. Start opens the OWIN web
 * host on the HTTP and HTTPS addresses, and Stop shuts the two services down before disposing the
 * host.
 */
using System;
using Microsoft.Owin.Hosting;
using Veltelix.Logger;
using Veltelix.Booking.AgentService.Hubs;

namespace Veltelix.Booking.AgentService
{
    public class Runner
    {
        private IDisposable _webApp;

        public Runner()
        {
            Application.Instance.Logger.Write("Application Facade initialized.", null);
            Application.Instance.TicketPrintingQueueService.Start();

            Application.Instance.RunReceiptPrintingService();

            Application.Instance.RunPaymentTerminalService();
        }        

        public void Start()
        {
            var startOptions = new StartOptions
            {
                Urls =
                {                    
                    Constants.UnsecureHttpBindingAddress,
                    Constants.SecureHttpsBindingAddress
                }
            };
            // The returned handle is kept so Stop can dispose it, which closes both listeners.
            _webApp = WebApp.Start<Startup>(startOptions);
        }

        public void Stop()
        {
            Application.Instance.StopReceiptPrintingService();
            Application.Instance.StopPaymentTerminalService();

            _webApp.Dispose();
        }
    }    
}
