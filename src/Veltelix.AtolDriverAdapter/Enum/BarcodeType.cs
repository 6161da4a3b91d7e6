namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Barcode kinds sent with a barcode to print.
    /// </summary>
    public enum BarcodeType
    {
        Code128 = 0,
        Qr = 1,
    }
}
