using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// A picture from the register memory to print.
    /// </summary>
    public class PrintPictureByNumberParameters
    {
        public int PictureNumber { get; set; }

        public ParameterAlignment Alignment { get; set; }
    }
}
