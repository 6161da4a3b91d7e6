/*
 * Reads a named argument and converts it. A missing value, or any exception from the provider or
 * the converter, becomes default(T).
 */
using System;

namespace Veltelix.Booking.Core.Helpers
{
    public static class ArgumentsProviderExtensions
    {
        /// <summary>
        /// Callers can't tell a missing argument from a failed conversion. For example, int.Parse
        /// as converter on "abc" yields 0, the same as an absent name.
        /// </summary>
        public static T GetValue<T>(this ArgumentsProvider provider, string name, Func<string, T> converter)
        {
            try
            {
                var value = provider.GetValue(name);

                if (value == null)
                {
                    return default(T);
                }

                return converter(value);
            }
            catch (Exception)
            {
            }

            return default(T);
        }
    }
}
