/*
 * Serial baud rates whose numeric values equal the rate itself, so the constructor casts them
 * straight to Driver.BaudRate.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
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
        LibfptrPortBr115200 = 115200
    }
}
