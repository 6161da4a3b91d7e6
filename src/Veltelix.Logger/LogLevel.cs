/*
 * Log levels in declared order, numbered 0 (Default) through 7 (Error).
 */
namespace Veltelix.Logger
{
    public enum LogLevel
    {
        Default,
        Debug,
        Details,
        Notify,
        Warning,
        Hack,
        Critical,
        Error
    }
}
