/*
 * Input for PrintQR and PrintBarcode; PrintQR uses Value and Scale, PrintBarcode only Value.
 */
namespace Veltelix.ShtrihDriverAdapter.Models
{
    using Veltelix.ShtrihDriverAdapter.Enums;

    public class PrintBarcodeParameters
    {
        public string Value { get; set; }

        public BarcodeType BarcodeType { get; set; }

        public int Scale { get; set; }
    }
}
