/*
 * Converts log data into forms a sink can take: a level into a tag string, and an exception chain
 * into nested Hashtables.
 */
using System;
using System.Collections;

namespace Veltelix.Logger
{
    public static class LoggerHelper
    {
        public static string ConvertToTag(this LogLevel level)
        {
            // E.g. Critical becomes "log-level.critical".
            return "log-level." + level.ToString().ToLowerInvariant();
        }

        public static Hashtable UnwindEx(this Exception ex)
        {
            try
            {
                var result = new Hashtable();

                result.Add( "message", ex.Message );
                result.Add( "stackTrace", ex.StackTrace );
                
                // Recursion nests each inner exception under "inner", one level per link in the
                // chain.
                if (ex.InnerException != null)
                {
                    var inner = UnwindEx(ex.InnerException);
                    result.Add("inner", inner);
                }

                return result;
            }
            catch
            {

                // A failure at this level yields null instead of a partial table.
                return null;
            }
        }
    }
}
