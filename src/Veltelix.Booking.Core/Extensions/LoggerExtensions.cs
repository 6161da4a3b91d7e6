/*
 * Extension overloads that wrap a message, and optionally an exception or details, into an
 * anonymous object and pass it to the logger's two-argument Write along with a tag array.
 */
using System;
using Veltelix.Logger;

namespace Veltelix.Booking.Core.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Only this overload tags the entry "critical". The exception is stored in the form
        /// LoggerHelper.UnwindEx returns rather than as the raw object.
        /// </summary>
        public static void WriteException(this ILogger logger, string message, Exception ex)
        {
            logger.Write(new
            {
                Message = message,
                ExceptionDetails = LoggerHelper.UnwindEx(ex)
            }, new string[] { "critical" });
        }

        public static void WriteMessage(this ILogger logger, string message)
        {
            logger.Write(new
            {
                Message = message
            }, new string[0]);
        }

        /// <summary>
        /// Passes the object through unchanged with an empty tag array, so it shows up in the log
        /// with no tags.
        /// </summary>
        public static void Write(this ILogger logger, object message)
        {
            logger.Write(message, new string[0]);
        }


        public static void Write(this ILogger logger, string message, object details)
        {
            logger.Write(new
            {
                Message = message,
                Details = details
            }, new string[0]);
        }
    }
}
