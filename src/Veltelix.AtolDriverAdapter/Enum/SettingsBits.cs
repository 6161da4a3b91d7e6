/*
 * Data bits per serial character; each value is the bit count itself.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsBits
    {
        LibfptrPortBits7 = 7,

        LibfptrPortBits8 = 8,
    }
}
