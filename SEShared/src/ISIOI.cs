namespace SEShared
{
    /// <summary>
    /// Flags of IShellIconOverlayIdentifier.GetOverlayInfo (shlobj.h).
    /// </summary>
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,
    }
}
