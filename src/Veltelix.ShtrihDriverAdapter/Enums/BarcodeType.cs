/*
 * Two-dimensional barcode kinds; PrintQR sends QRCode's value 3 to the driver.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum BarcodeType
    {
        PDF417 = 0,
        DataMatrix = 1,
        AZTEC = 2,
        QRCode = 3
    }
}
