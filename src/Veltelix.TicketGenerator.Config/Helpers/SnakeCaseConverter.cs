/*
 * Converts between PascalCase property names and underscore-separated lowercase keys. The input
 * must be non-empty, since both methods read the first character before the loop.
 */
using System.Text;

namespace Veltelix.TicketGenerator.Config.Helpers
{
    public static class SnakeCaseConverter
    {
        private const char Separator = '_';

        public static string ToSnakeCase(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            builder.Append(char.ToLower(value[0]));
            // Tracks whether the previous character was upper case, so a run of capitals gets a
            // separator only before its first letter; "ShiftViewXInPixels" gives
            // "shift_view_xin_pixels".
            bool lastWasUpper = char.IsUpper(value[0]);
            for (int i = 1; i < value.Length; i++)
            {
                char current = value[i];
                if (char.IsUpper(current))
                {
                    if (!lastWasUpper)
                    {
                        builder.Append(Separator);
                    }
                    lastWasUpper = true;
                }
                else
                {
                    lastWasUpper = false;
                }
                builder.Append(char.ToLower(current));
            }
            return builder.ToString();
        }

        public static string ToPascalCase(string value)
        {
            // Capitalises the first character and each character that follows an underscore, and
            // drops the underscores. This does not undo ToSnakeCase for runs of capitals:
            // "shift_view_xin_pixels" gives "ShiftViewXinPixels".
            StringBuilder builder = new StringBuilder();
            builder.Append(char.ToUpper(value[0]));
            for (int i = 1; i < value.Length; i++)
            {
                char current = value[i];

                if (current != Separator)
                {
                    builder.Append(current);
                    continue;
                }
                    
                // Skips past the separator so the following character is the one upper-cased.
                i++;
                current = value[i];
                builder.Append(char.ToUpper(current));
            }
            return builder.ToString();
        }
    }
}
