/*
 * Data holder for one log entry, filled through its settable properties or the all-fields
 * constructor; LoggerExtensions flattens it into a sink payload.
 */
using System;

namespace Veltelix.Logger
{
    public class LogMessage
    {
        public LogLevel Level { get; set; }

        /// <summary>
        /// Nullable; null means the entry carries no code.
        /// </summary>
        public int? ErrorCode { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public Exception Exception { get; set; }

        public LogMessage()
        {

        }

        public LogMessage(LogLevel level, int? errorCode, string message, string details, Exception ex)
        {
            Level = level;
            Details = details;
            ErrorCode = errorCode;
            Message = message;
            Exception = ex;
        }
    }
}
