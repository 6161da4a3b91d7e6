using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// A barcode to print; BarcodePrintText prints its value under it.
    /// </summary>
    public class PrintBarcodeParameters
    {
        public string Value { get; set; }

        public BarcodeType BarcodeType { get; set; }

        public bool BarcodePrintText { get; set; }

        public ParameterAlignment Alignment { get; set; }

        public int Scale { get; set; }
    }
}
