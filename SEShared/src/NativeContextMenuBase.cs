/*
 * Adapts Explorer's COM calls for a context menu handler to managed paths and menu items. The call
 * order is: IShellExtInit.Initialize stores the folder and the CF_HDROP paths, then
 * QueryContextMenu calls QueryMenu. QueryMenu asks the subclass through CanShowMenu and
 * BuildMenuItems, numbers the leaves, and the results are inserted into the HMENU. InvokeCommand
 * later maps the offset back to ExecuteMenuCommand. The menuItems and commandCount fields carry
 * state between these calls, and each query resets them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SEShared
{
    /// <summary>
    /// Base of a COM context menu handler. The IShellExtInit/IContextMenu entry points only turn
    /// Explorer's arguments into paths, menu items and command offsets; the work is done by the
    /// managed path: Initialize (selection), CanShowMenu, BuildMenuItems, leaf numbering and
    /// ExecuteMenuCommand. Leaves (items that are neither separators nor submenus) are numbered
    /// 0, 1, 2... depth-first in menu order; that number is the command offset Explorer hands back.
    /// </summary>
    [ComVisible(true)]
    public abstract class NativeContextMenuBase : IShellExtInit, IContextMenu
    {
        /// <summary>
        /// These are HRESULT, flag and clipboard format values from the Windows headers, kept
        /// private to this class.
        /// </summary>
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const uint CMF_DEFAULTONLY = 0x00000001;
        private const short CF_HDROP = 15;
        private const uint GCS_VALIDATEA = 0x00000002;
        private const uint GCS_VALIDATEW = 0x00000006;

        /// <summary>
        /// The whole list is replaced on each Initialize rather than appended to, so each selection
        /// stands alone.
        /// </summary>
        private List<string> selectedItemPaths = new List<string>();
        private readonly List<NativeMenuItem> menuItems = new List<NativeMenuItem>();
        /// <summary>
        /// This is the number of leaves numbered by the last query. InvokeCommand and
        /// GetCommandString accept only offsets below it.
        /// </summary>
        private int commandCount;

        /// <summary>The selected files and folders; empty for a click on a folder background.</summary>
        public IEnumerable<string> SelectedItemPaths
        {
            get { return selectedItemPaths; }
        }

        /// <summary>The folder Explorer shows (the folder of a background click).</summary>
        public string FolderPath { get; private set; }

        /// <summary>The items the last QueryContextMenu put in the menu, leaves numbered.</summary>
        public IList<NativeMenuItem> MenuItems
        {
            // The wrapper stops callers from adding or removing items, but the items themselves
            // can still be changed.
            get { return menuItems.AsReadOnly(); }
        }

        protected abstract bool CanShowMenu();

        protected abstract List<NativeMenuItem> BuildMenuItems();

        protected abstract void ExecuteMenuCommand(int commandIndex);

        /// <summary>What IShellExtInit.Initialize resolves Explorer's folder and selection to.</summary>
        public void Initialize(string folderPath, IEnumerable<string> selectedPaths)
        {
            FolderPath = folderPath;
            // The paths are copied into a new list, and a null input becomes an empty selection.
            selectedItemPaths = new List<string>(selectedPaths ?? new string[0]);
        }

        /// <summary>Asks the handler for its menu and numbers its leaves; returns the leaf count.</summary>
        public int QueryMenu(int maxCommands)
        {
            // State is reset before CanShowMenu. A refused menu therefore leaves commandCount at
            // 0, and every later InvokeCommand returns false.
            menuItems.Clear();
            commandCount = 0;
            if (!CanShowMenu())
            {
                return 0;
            }
            List<NativeMenuItem> items = BuildMenuItems();
            if (items != null)
            {
                menuItems.AddRange(items);
            }
            // Numbering is depth-first and capped at maxCommands. Leaves past the cap receive no
            // number here.
            NumberLeaves(menuItems, maxCommands);
            return commandCount;
        }

        /// <summary>Runs the command at the given offset, as a click on that leaf does.</summary>
        public bool InvokeCommand(int commandIndex)
        {
            // Offsets outside 0..commandCount-1 are refused without calling the subclass.
            if (commandIndex < 0 || commandIndex >= commandCount)
            {
                return false;
            }
            ExecuteMenuCommand(commandIndex);
            return true;
        }

        int IShellExtInit.Initialize(IntPtr pidlFolder, IDataObject pDataObj, IntPtr hKeyProgID)
        {
            try
            {
                string folder = null;
                if (pidlFolder != IntPtr.Zero)
                {
                    // The buffer holds 260 characters. SHGetPathFromIDListW fails for folders
                    // outside the file system, and then folder stays null.
                    StringBuilder path = new StringBuilder(260);
                    if (SHGetPathFromIDListW(pidlFolder, path))
                    {
                        folder = path.ToString();
                    }
                }
                // A null data object (a folder background click) gives an empty selection.
                Initialize(folder, pDataObj == null ? new List<string>() : ReadDroppedFiles(pDataObj));
                return S_OK;
            }
            catch (Exception)
            {
                // Any failure, including a data object without CF_HDROP, reports E_FAIL, and
                // Explorer then skips this handler.
                return E_FAIL;
            }
        }

        int IContextMenu.QueryContextMenu(IntPtr hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags)
        {
            try
            {
                // When Explorer wants only the default verb, nothing is added and the previous
                // numbering is cleared.
                if ((uFlags & CMF_DEFAULTONLY) != 0)
                {
                    menuItems.Clear();
                    commandCount = 0;
                    return S_OK;
                }
                // The limit is the size of Explorer's ID range. For example, idCmdFirst 100 and
                // idCmdLast 109 give 10.
                int count = QueryMenu((int)(idCmdLast - idCmdFirst + 1));
                if (hMenu != IntPtr.Zero)
                {
                    InsertItems(hMenu, indexMenu, idCmdFirst, menuItems);
                }
                // With severity 0 and facility 0, the success HRESULT for n items added is n
                // itself.
                return count; // MAKE_HRESULT(SEVERITY_SUCCESS, 0, count)
            }
            catch (Exception)
            {
                // On failure this still reports success with zero items, so Explorer goes on to
                // build the rest of the menu.
                return S_OK;
            }
        }

        int IContextMenu.InvokeCommand(IntPtr pici)
        {
            try
            {
                // CMINVOKECOMMANDINFO: cbSize, fMask, hwnd, lpVerb, ...; a verb whose high word is
                // zero is a command offset.
                long verb = Marshal.ReadIntPtr(pici, IntPtr.Size == 8 ? 16 : 12).ToInt64();
                // The verb field sits after cbSize, fMask and hwnd. That gives offset 16 on 64-bit
                // (4+4+8) and 12 on 32-bit (4+4+4). String verbs fail here.
                if ((verb >> 16) != 0)
                {
                    return E_FAIL;
                }
                // The offset is the one Explorer computed as wID minus idCmdFirst, so it matches
                // CommandIndex.
                return InvokeCommand((int)verb) ? S_OK : E_FAIL;
            }
            catch (Exception)
            {
                return E_FAIL;
            }
        }

        int IContextMenu.GetCommandString(UIntPtr idCmd, uint uFlags, IntPtr pReserved, IntPtr pszName, uint cchMax)
        {
            // Only validation is answered. An offset below commandCount returns S_OK and anything
            // else returns S_FALSE (1). Help text and verb names return E_NOTIMPL.
            if (uFlags == GCS_VALIDATEA || uFlags == GCS_VALIDATEW)
            {
                return idCmd.ToUInt64() < (ulong)commandCount ? S_OK : 1;
            }
            return E_NOTIMPL;
        }

        /// <summary>
        /// For example, [A, separator, Sub{B, C}, D] numbers A=0, B=1, C=2 and D=3. With
        /// maxCommands 2, only A=0 and B=1 are set.
        /// </summary>
        private void NumberLeaves(List<NativeMenuItem> items, int maxCommands)
        {
            foreach (NativeMenuItem item in items)
            {
                if (item.IsSeparator)
                {
                    continue;
                }
                if (item.Children.Count > 0)
                {
                    NumberLeaves(item.Children, maxCommands);
                }
                else if (commandCount < maxCommands)
                {
                    // commandCount increases with every leaf, and its final value is the count
                    // QueryMenu returns.
                    item.CommandIndex = commandCount++;
                }
            }
        }

        // Reads the CF_HDROP list (a DROPFILES block) from the data object; the medium is ours to free.
        private static List<string> ReadDroppedFiles(IDataObject dataObject)
        {
            // This throws if GetData fails. Initialize catches the exception and returns E_FAIL.
            List<string> paths = new List<string>();
            FORMATETC format = new FORMATETC
            {
                cfFormat = CF_HDROP,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };
            STGMEDIUM medium;
            dataObject.GetData(ref format, out medium);
            // On Windows the HGLOBAL must be locked to get a pointer. Elsewhere the handle is used
            // directly as the address.
            bool onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            IntPtr drop = onWindows ? GlobalLock(medium.unionmember) : medium.unionmember;
            try
            {
                // pFiles is the byte offset from the start of the block to the first path. fWide
                // sits at offset 16, after pFiles (4), pt (8) and fNC (4).
                int offset = Marshal.ReadInt32(drop, 0);   // DROPFILES.pFiles
                bool wide = Marshal.ReadInt32(drop, 16) != 0; // DROPFILES.fWide
                while (true)
                {
                    IntPtr p = IntPtr.Add(drop, offset);
                    // The list is a run of null-terminated strings ending in an empty one, which
                    // is where the loop stops.
                    string path = wide ? Marshal.PtrToStringUni(p) : Marshal.PtrToStringAnsi(p);
                    if (string.IsNullOrEmpty(path))
                    {
                        break;
                    }
                    paths.Add(path);
                    // The next string starts after this one and its terminator. For example,
                    // "C:\a.txt" takes (8+1)*2 = 18 bytes wide, or 9 bytes in a single-byte ANSI
                    // code page.
                    offset += wide ? (path.Length + 1) * 2 : Encoding.Default.GetByteCount(path) + 1;
                }
            }
            finally
            {
                if (onWindows)
                {
                    // The handle is unlocked before ReleaseStgMedium frees the medium.
                    GlobalUnlock(medium.unionmember);
                    ReleaseStgMedium(ref medium);
                }
                else if (medium.pUnkForRelease == null)
                {
                    // Off Windows, the memory is freed here only when no release object owns it.
                    Marshal.FreeHGlobal(medium.unionmember);
                }
            }
            return paths;
        }

        private static void InsertItems(IntPtr hMenu, uint position, uint idCmdFirst, List<NativeMenuItem> items)
        {
            foreach (NativeMenuItem item in items)
            {
                MENUITEMINFO mii = new MENUITEMINFO();
                // cbSize tells user32 which version of the structure it is given.
                mii.cbSize = (uint)Marshal.SizeOf(typeof(MENUITEMINFO));
                if (item.IsSeparator)
                {
                    // A separator needs only its type; no text, ID or state is set.
                    mii.fMask = MIIM_FTYPE;
                    mii.fType = MFT_SEPARATOR;
                }
                else
                {
                    mii.fMask = MIIM_STRING | MIIM_STATE;
                    mii.dwTypeData = item.Text;
                    // MFS_DISABLED here is 3, which combines the grayed and disabled bits.
                    mii.fState = item.Enabled ? MFS_ENABLED : MFS_DISABLED;
                    if (item.BitmapHandle != IntPtr.Zero)
                    {
                        mii.fMask |= MIIM_BITMAP;
                        mii.hbmpItem = item.BitmapHandle;
                    }
                    if (item.Children.Count > 0)
                    {
                        // The submenu is filled from position 0 but with the same idCmdFirst base,
                        // because offsets are numbered across the whole tree.
                        IntPtr subMenu = CreatePopupMenu();
                        InsertItems(subMenu, 0, idCmdFirst, item.Children);
                        mii.fMask |= MIIM_SUBMENU;
                        mii.hSubMenu = subMenu;
                    }
                    else if (item.CommandIndex >= 0)
                    {
                        mii.fMask |= MIIM_ID;
                        // For example, idCmdFirst 100 with CommandIndex 2 gives ID 102, which
                        // Explorer passes back to InvokeCommand as offset 2.
                        mii.wID = idCmdFirst + (uint)item.CommandIndex;
                    }
                    else
                    {
                        // A leaf left unnumbered by the cap is not inserted, and position does not
                        // advance for it.
                        continue;
                    }
                }
                // Items are inserted by position, one after another, starting at indexMenu.
                InsertMenuItemW(hMenu, position++, true, ref mii);
            }
        }

        #region Win32 Interop

        private const uint MIIM_STATE = 0x00000001;
        private const uint MIIM_ID = 0x00000002;
        private const uint MIIM_SUBMENU = 0x00000004;
        private const uint MIIM_STRING = 0x00000040;
        private const uint MIIM_BITMAP = 0x00000080;
        private const uint MIIM_FTYPE = 0x00000100;
        private const uint MFT_SEPARATOR = 0x00000800;
        private const uint MFS_ENABLED = 0x00000000;
        private const uint MFS_DISABLED = 0x00000003;

        /// <summary>
        /// The fields follow the Win32 MENUITEMINFOW layout in order. The Unicode charset marshals
        /// dwTypeData as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MENUITEMINFO
        {
            public uint cbSize;
            public uint fMask;
            public uint fType;
            public uint fState;
            public uint wID;
            public IntPtr hSubMenu;
            public IntPtr hbmpChecked;
            public IntPtr hbmpUnchecked;
            public IntPtr dwItemData;
            public string dwTypeData;
            public uint cch;
            public IntPtr hbmpItem;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InsertMenuItemW(IntPtr hMenu, uint uItem, bool fByPosition, ref MENUITEMINFO lpmii);

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder pszPath);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

        #endregion
    }
}
