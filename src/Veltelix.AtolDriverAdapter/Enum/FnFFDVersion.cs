namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Fiscal data format version of the fiscal storage, the values of tag 1209.
    /// </summary>
    public enum FnFFDVersion
    {
        FFD_1_00 = 1,
        FFD_1_05 = 2,
        FFD_1_10 = 3,
    }
}
