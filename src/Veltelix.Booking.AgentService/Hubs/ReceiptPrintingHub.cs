/*
 * SignalR hub that forwards each received operator session info model to every connected client,
 * including the sender.
 */
using Microsoft.AspNet.SignalR;
using Veltelix.Booking.AtolPrintingService.Models;

namespace Veltelix.Booking.AgentService.Hubs
{
	public class ReceiptPrintingHub : Hub
	{
		public void ChangeSessionInfo(OperatorSessionInfoModel model)
		{
			// Clients.All is dynamic, so this client method name is only checked at runtime.
			Clients.All.changeOperatorSessionInfo(model);
		}
	}
}
