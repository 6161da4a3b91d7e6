namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Subject of the calculation, the values of tag 1212.
    /// </summary>
    public enum ItemType
    {
        Product = 1,
        Service = 4,
    }
}
