/*
 * SignalR hub whose SendMessage writes the text to the console and then sends it to every
 * connected client, with "broadcast" as the first argument.
 */
using Microsoft.AspNet.SignalR;
using System;

namespace Veltelix.Booking.AgentService.Hubs
{
    public class MessageRecievingHub : Hub
    {
        public void SendMessage(String message)
        {
            System.Console.WriteLine(message);
            Clients.All.broadCastToClients("broadcast", message);
        }
    }
}
