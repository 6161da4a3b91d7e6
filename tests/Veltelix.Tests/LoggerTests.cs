/*
 * Checks how the one-argument Write turns a LogMessage into the ILogger two-argument call: a
 * single level tag, and a message object whose ex property unwinds the exception chain into nested
 * Hashtables. CapturingLogger keeps the last call for inspection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veltelix.Logger;
using Xunit;

namespace Veltelix.Tests
{
    public class LoggerTests
    {
        private class CapturingLogger : ILogger
        {
            public object Message;
            public List<string> Tags;
            public void Write(object message, IEnumerable<string> tags) { Message = message; Tags = tags.ToList(); }
        }

        [Fact]
        public void WriteLogMessage_TagsLevelAndNestsInnerExceptions()
        {
            var logger = new CapturingLogger();
            var ex = new InvalidOperationException("outer", new ArgumentException("inner"));

            logger.Write(new LogMessage(LogLevel.Error, 7, "msg", "details", ex));

            Assert.Equal(new[] { "log-level.error" }, logger.Tags);
            // Read by reflection because the message object's type is not named here; the nesting
            // stops at the innermost exception, which has no inner key.
            var unwound = (Hashtable)logger.Message.GetType().GetProperty("ex").GetValue(logger.Message);
            Assert.Equal("outer", unwound["message"]);
            Assert.Equal("inner", ((Hashtable)unwound["inner"])["message"]);
            Assert.False(((Hashtable)unwound["inner"]).ContainsKey("inner"));
            Assert.Equal(7, logger.Message.GetType().GetProperty("errorCode").GetValue(logger.Message));
        }
    }
}
