using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SEShared
{
    /// <summary>
    /// The shell's extension initialisation interface (shobjidl.h): Explorer hands over the folder
    /// and the selected items before it asks a context menu handler for its items.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214E8-0000-0000-C000-000000000046")]
    public interface IShellExtInit
    {
        [PreserveSig]
        int Initialize(IntPtr pidlFolder, IDataObject pDataObj, IntPtr hKeyProgID);
    }
}
