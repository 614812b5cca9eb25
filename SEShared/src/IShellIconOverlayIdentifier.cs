using System;
using System.Runtime.InteropServices;

namespace SEShared
{
    /// <summary>
    /// The shell's icon overlay handler interface (shlobj.h), in its vtable order.
    /// Explorer calls GetOverlayInfo and GetPriority once, then IsMemberOf for each item it shows.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, uint dwAttrib);

        [PreserveSig]
        int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags);

        [PreserveSig]
        int GetPriority(out int pPriority);
    }
}
