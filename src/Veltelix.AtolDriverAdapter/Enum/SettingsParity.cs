/*
 * Serial parity modes numbered 0 to 4; zero, no parity, is the default.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsParity
    {
        LibfptrPortParityNo = 0,

        LibfptrPortParityOdd = 1,

        LibfptrPortParityEven = 2,

        LibfptrPortParityMark = 3,

        LibfptrPortParitySpace = 4,
    }
}
