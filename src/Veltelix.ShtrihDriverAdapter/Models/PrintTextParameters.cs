/*
 * Text with bold and alignment options for one printed line.
 */
using Veltelix.ShtrihDriverAdapter.Enums;

namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class PrintTextParameters
    {
        public string Text { get; set; }

        public bool Bold { get; set; }

        public ParameterAlignment Alignment { get; set; }
    }

}
