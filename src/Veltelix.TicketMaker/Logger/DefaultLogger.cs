/*
 * Appends each log call as one JSON object to log.txt in the current working directory, holding
 * the message, a UTC timestamp and the details.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Veltelix.TicketMaker.Logger
{
    public class DefaultLogger : ILogger
    {
        public void Log(string message, object details)
        {
            var obj = new
            {
                Message = message,
                Date = DateTime.UtcNow.ToString("yyy-MM-ddTHH:mm:ssZ"),
                Details = details
            };
            File.AppendAllText("log.txt", JsonConvert.SerializeObject(obj));
        }
    }
}
