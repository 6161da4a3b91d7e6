/*
 * Logger that prints each message's ToString text to the console and ignores the tags.
 */
using System;
using System.Collections.Generic;
using Veltelix.Logger;

namespace Veltelix.Booking.AgentService
{
    public class SystemConsoleLogger : ILogger
    {
        public void Write(object message, IEnumerable<string> tags)
        {
            Console.WriteLine(message.ToString());
        }
    }
}
