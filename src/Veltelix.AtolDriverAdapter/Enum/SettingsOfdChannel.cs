/*
 * Channel options; zero means none, which matches an unset field's default.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsOfdChannel
    {
        LibfptrOfdChannelNone = 0,

        LibfptrOfdChannelUsb = 1,

        LibfptrOfdChannelProto = 2,
    }
}
