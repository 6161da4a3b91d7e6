/*
 * Serial port speeds whose integer values equal the rate itself; for example,
 * (int)LibfptrPortBr9600 is 9600. No member has value 0, so a default field matches none.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsBaudRate
    {
        LibfptrPortBr1200 = 1200,

        LibfptrPortBr2400 = 2400,

        LibfptrPortBr4800 = 4800,

        LibfptrPortBr9600 = 9600,

        LibfptrPortBr19200 = 19200,

        LibfptrPortBr38400 = 38400,

        LibfptrPortBr57600 = 57600,

        LibfptrPortBr115200 = 115200,
    }
}
