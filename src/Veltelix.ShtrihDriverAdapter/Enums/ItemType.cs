namespace Veltelix.ShtrihDriverAdapter.Enums
{
    /// <summary>
    /// Item kinds cast to int and sent as PaymentItemSign for each sold line.
    /// </summary>
    public enum ItemType
    {
        Product = 1,
        Service = 4
    }
}
