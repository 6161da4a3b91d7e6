/*
 * Stop-bit settings; values are codes, not counts, so 1.5 stop bits is 1.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsStopBits
    {
        LibfptrPortSb1 = 0,

        LibfptrPortSb15 = 1,

        LibfptrPortSb2 = 2,
    }
}
