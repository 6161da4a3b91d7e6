/*
 * Exception thrown when a driver command or mode check fails. Code carries the driver's result
 * code or its ECR mode. It stays zero when the exception is built without a code.
 */
using System;

namespace Veltelix.ShtrihDriverAdapter.Exceptions
{
    [Serializable]
    public class CommandNotExecutedException : Exception
    {
        public int Code { get; }

        public CommandNotExecutedException(string message) 
            : base(message)
        { }

        public CommandNotExecutedException(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public CommandNotExecutedException(string message, Exception innerException)
            : base(message, innerException)
        { }

        private CommandNotExecutedException() { }
    }
}
