/*
 * Convenience overloads for ILogger that all lead to Write(LogMessage). That overload flattens the
 * entry into an anonymous payload object and attaches one level tag before calling the sink.
 * Overloads without their own try block still reach that method's catch, so sink failures are
 * swallowed throughout.
 */
using System;

namespace Veltelix.Logger
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Payload keys are lowercase; the exception becomes a nested Hashtable and the level a
        /// single tag, e.g. Warning gives "log-level.warning".
        /// </summary>
        public static void Write(this ILogger logger, LogMessage message)
        {
            try
            {
                logger.Write(new
                {
                    message = message.Message,
                    details = message.Details,
                    errorCode = message.ErrorCode,
                    ex = message.Exception == null ? null : LoggerHelper.UnwindEx(message.Exception)
                }, new[] { LoggerHelper.ConvertToTag(message.Level) });
            }
            catch
            {

            }
        }
        /// <summary>
        /// Builds a LogMessage and defers to the flattening overload.
        /// </summary>
        public static void Write(this ILogger logger, LogLevel level, int? errorCode, string message, string details, Exception ex)
        {
            try
            {
                logger.Write(new LogMessage
                {
                    Details = details,
                    ErrorCode = errorCode,
                    Exception = ex,
                    Level = level,
                    Message = message
                });
            }
            catch
            {

            }
        }
        public static void Write(this ILogger logger, LogLevel level, int? errorCode, string message, string details)
        {
            try
            {
                logger.Write(new LogMessage
                {
                    Level = level,
                    Details = details,
                    ErrorCode = errorCode,
                    Message = message
                });
            }
            catch
            {
            }
        }
        /// <summary>
        /// Leaves ErrorCode and Exception null.
        /// </summary>
        public static void Write(this ILogger logger, LogLevel level, string message, string details)
        {
            logger.Write(new LogMessage
            {
                Level = level,
                Message = message,
                Details = details
            });
        }
        /// <summary>
        /// A bare exception is logged as Critical with no message.
        /// </summary>
        public static void Write(this ILogger logger, Exception ex)
        {
            logger.Write(LogLevel.Critical, null, null, null, ex);
        }
        /// <summary>
        /// With a message attached, the exception is logged as Warning instead.
        /// </summary>
        public static void Write(this ILogger logger, string message, Exception ex)
        {
            logger.Write(LogLevel.Warning, null, message, null, ex);
        }
    }
}
