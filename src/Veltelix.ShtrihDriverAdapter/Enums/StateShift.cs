namespace Veltelix.ShtrihDriverAdapter.Enums
{
    /// <summary>
    /// Register modes (ShiftState.ShiftStateCode) of a shift that can be closed.
    /// </summary>
    public static class StateShift
    {
        public const int Opened = 2;
        public const int Expired = 3;
    }
}
