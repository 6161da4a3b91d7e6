/*
 * Holds one process-wide ArgumentsProvider. The static constructor creates it before Instance is
 * first read, so every caller gets the same provider object.
 */
namespace Veltelix.Booking.Core.Helpers
{
    public class ArgumentsInstanceManager
    {
        static ArgumentsInstanceManager()
        {
            _argumentsHelper = new ArgumentsProvider();
        }

        private static ArgumentsProvider _argumentsHelper;

        public static ArgumentsProvider Instance
        {
            get
            {
                return _argumentsHelper;
            }
        }
    }
}
