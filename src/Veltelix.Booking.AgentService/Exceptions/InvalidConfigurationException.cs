/*
 * Exception that takes only a message and passes it on to Exception.
 */
using System;

namespace Veltelix.Booking.AgentService.Exceptions
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message)
            : base(message)
        { }
    }
}
