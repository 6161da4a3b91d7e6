/*
 * Connection types: COM, USB, TCP/IP or Bluetooth, numbered 0 to 3.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsPort
    {
        LibfptrPortCom = 0,

        LibfptrPortUsb = 1,

        LibfptrPortTcpip = 2,

        LibfptrPortBluetooth = 3,
    }
}
