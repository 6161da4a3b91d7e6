/*
 * Fans each log write out to a fixed list of loggers and keeps a failure in one logger from
 * stopping the others. On request it also finds a FileLogger in the list and has it zip the log
 * folder.
 */
using System.Collections.Generic;
using Veltelix.Logger;

namespace Veltelix.Booking.AgentService.Logging
{
    public class CombinedLogger : ILogger
    {
        private readonly List<ILogger> _loggers = new List<ILogger>();

        public CombinedLogger(ILogger[] logger)
        {
            _loggers.AddRange(logger);
        }

        public void Write(object message, IEnumerable<string> tags)
        {
            // Any exception from a single logger is swallowed, so every logger in the list still
            // gets the message.
            foreach (var logger in _loggers)
                try
                {
                    logger.Write(message, tags);
                }
                catch { }
        }

        public string LockAndPackLogs()
        {
            foreach (var logger in _loggers)
            {
                var fileLogger = logger as FileLogger;
                if(fileLogger != null)
                    try
                    {
                        // The first FileLogger that packs without throwing supplies the archive
                        // name; if packing throws, the next FileLogger is tried, and null comes
                        // back when none succeeds or none is present.
                        return fileLogger.PackLogs();
                    }
                    catch
                    {
                    }
            }
            return null;
        }
    }
}
