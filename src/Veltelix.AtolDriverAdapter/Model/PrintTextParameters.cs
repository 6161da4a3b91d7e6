using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// A line of text to print.
    /// </summary>
    public class PrintTextParameters
    {
        public string Text { get; set; }

        public ParameterAlignment Alignment { get; set; }

        public ParameterTextWrap TextWrap { get; set; }
    }
}
