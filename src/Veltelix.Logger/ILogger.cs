/*
 * Contract for a log sink that receives any payload object together with string tags.
 */
using System.Collections.Generic;

namespace Veltelix.Logger
{
    public interface ILogger
    {
        void Write(object message, IEnumerable<string> tags);
    }
}
