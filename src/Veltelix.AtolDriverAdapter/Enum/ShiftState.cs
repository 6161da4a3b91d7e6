/*
 * Shift states: closed, opened or expired; closed is the zero default.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum ShiftState
    {
        LibfptrSsClosed = 0,

        LibfptrSsOpened = 1,

        LibfptrSsExpired = 2,
    }
}
