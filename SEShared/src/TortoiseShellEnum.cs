namespace SEShared
{
    /// <summary>
    /// HRESULTs and flags of the overlay interface as an int enum.
    /// </summary>
    public enum TortoiseShellEnum : int
    {
        S_OK = 0,
        S_FALSE = 1,
        E_FAIL = unchecked((int)0x80004005),
        ISIOI_ICONFILE = 1,
    }
}
