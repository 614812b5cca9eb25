/*
 * Adds a COM-registered Explorer context-menu handler for files, folders and folder backgrounds.
 * CanShowMenu decides whether anything is shown: it needs the shell extension feature on and a
 * logged-in user in the shared database, then picks an ExtensionMenusHelper for a single selected
 * item, or a SearchMenu plus an optional create-folder entry for a background click.
 * BuildMenuItems relies on the helper, searchMenu, showMenuType and _bCreateFolderMenu fields set
 * there to build a WinForms menu tree. ConvertMenuItem turns that tree into NativeMenuItem
 * objects, recording one click action per leaf in commandActions and one GDI bitmap per icon in
 * bitmapHandles. ExecuteMenuCommand then runs an action by its index in that list.
 */
using TALRORO;
using Localization;
using Microsoft.Win32;
using SEShared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WebDAV.SQLiteClient;

namespace TALRORO
{
    [ComVisible(true)]
    [Guid("09B99534-3B46-45A6-880D-2D5D823FCE31")] // Static GUID is required
    public class CloudContextMenu : NativeContextMenuBase
    {
        /// <summary>
        /// Holds the same value as the Guid attribute above, so the registry entries written in
        /// RegisterClass point at this COM class.
        /// </summary>
        private static readonly Guid Clsid = new Guid("09B99534-3B46-45A6-880D-2D5D823FCE31");
        /// <summary>
        /// One entry per leaf menu item, in the order ConvertMenuItem visits them;
        /// ExecuteMenuCommand's index is a position in this list.
        /// </summary>
        private readonly List<Action> commandActions = new List<Action>();
        /// <summary>
        /// GDI bitmap handles made for menu icons; they stay alive while the menu may be shown and
        /// are freed by ClearBitmapHandles.
        /// </summary>
        private readonly List<IntPtr> bitmapHandles = new List<IntPtr>();
        /// <summary>
        /// Handler names passed to the registration helper, one for each kind of target: files,
        /// directories and the directory background.
        /// </summary>
        private const string FilesHandlerName = "TALRORODriveShellExtensionMenuFiles";
        private const string DirectoryHandlerName = "TALRORODriveShellExtensionMenuDirectory";
        private const string DirectoryBackgroundHandlerName = "TALRORODriveShellExtensionMenuBackground";
        private SearchMenu searchMenu;
        private ExtensionMenusHelper shellMenusHelper;
    
        /// <summary>
        /// Stays defaultType unless CanShowMenu takes the background-click path with an allowed
        /// search menu, which switches BuildMenuItems to the search branch.
        /// </summary>
        private ENUM_SHOW_MENU_TYPE showMenuType = ENUM_SHOW_MENU_TYPE.defaultType;
    
        //cache 
        private int selectedCount = 0;
        /// <summary>
        /// Set only when a background click passes the create-folder check; BuildMenuItems then
        /// adds that entry before the search submenus.
        /// </summary>
        private bool _bCreateFolderMenu = false;

        private TALRORO.Common.Util.AppConfig appConfig = new TALRORO.Common.Util.AppConfig();
        /// <summary>
        /// Ensures the ini file is set and read only once for each instance of this class, even
        /// though SetLanguage runs on every CanShowMenu call.
        /// </summary>
        bool shellIniConfig = false;
        
        public void SetLanguage()
        {
            // The ini name is the window SSID followed by "Settings.bin.ini", so an SSID of "S1"
            // gives "S1Settings.bin.ini" under the cache root.
            string windowSSID = TALRORO.Common.WebDAV.SSIDManager.WindowSSID;
            string iniFileName = windowSSID + "Settings.bin.ini";
            string iniPath = TALRORO.Common.Util.WebDAVCacheDir.GetCacheRootPath();
            iniPath = Path.Combine(iniPath, iniFileName);
            if (!shellIniConfig)
            {
                appConfig.SetAppConfigFile(iniPath, true);
                shellIniConfig = true;
                appConfig.ReadConfig();
            }
            string value = appConfig.GetValue("Language");
            // An empty or missing Language value leaves the current culture unchanged; the value
            // is logged either way.
            if (!string.IsNullOrEmpty(value))
            {
                Localization.LocalizationService.Instance.CurrentCulture = Localization.LocalizationLanguages.GetResourceCulture(value);
            }
            LogShellWrHelper.shellLogWriter.SaveLogEx("SetLanguage:"+value,true,true);
        }

        protected override bool CanShowMenu()
        {
            // Counted before the try block, so this cached count is refreshed on every call, even
            // when a later check fails.
            selectedCount = SelectedItemPaths.Count();
            try
            {
                if (!IsSupportShellExtesion())
                {
                    return false;
                }
                ShareDBFileReader shareDBFileReader = DBShareFileReaderHelper.InstanceShareDosFileName;
                if (!shareDBFileReader.IsUserLoggedIn())
                {
                    return false;
                }
                SetLanguage();

                // Single file or folder selected
                if (selectedCount == 1)
                {
                    bool selectedItemIsFolder = false;
                    string selectedItemPath = SelectedItemPaths.First();
                    // File.GetAttributes throws for a path that doesn't exist; the outer catch
                    // then logs the error and the menu is hidden.
                    FileAttributes attributes = File.GetAttributes(selectedItemPath);
                    if (attributes.HasFlag(FileAttributes.Directory))
                    {
                        // This is a folder
                        selectedItemIsFolder = true;
                    }
                    shellMenusHelper = new ExtensionMenusHelper(selectedItemPath, selectedItemIsFolder);
                    // With one item selected, visibility is decided entirely by the helper built
                    // for that path.
                    return shellMenusHelper.CanShowMenu();
                }
                else if (selectedCount == 0)
                {
                    //空白区右键
                    try
                    {
                        //后台新建文件夹 和创建SearchMenu共用一个文件操作检验，以免弹出两次对话框
                        shellMenusHelper = new ExtensionMenusHelper(this.FolderPath, true);
                        if (shellMenusHelper.CanShowCreateFolderMenu())
                        {
                            _bCreateFolderMenu = true;
                        }
                    }
                    catch (Exception bkEx)
                    {
                        // A failed create-folder check only drops that entry; shellMenusHelper is
                        // nulled and the search menu is still evaluated.
                        LogShellWrHelper.shellLogWriter.SaveLogEx("ShellExtensionMenu background menu ex:" + bkEx.Message,true,false);
                        shellMenusHelper = null;
                    }
                    //search menu
                    this.searchMenu = new SearchMenu(this.FolderPath);
                    // The background menu appears only when the search menu is allowed; a passing
                    // create-folder check alone does not show it.
                    if (searchMenu.CanShowMenu())
                    {
                        this.showMenuType = ENUM_SHOW_MENU_TYPE.showSearchMenu;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("ShellExtensionMenu ex:" + ex.Message,true,false);
            }
            // Also reached when more than one item is selected, so multi-selections never show
            // this menu.
            return false;
        }

        protected override List<NativeMenuItem> BuildMenuItems()
        {
            LogShellWrHelper.shellLogWriter.SaveLog("ShellExtensionMenu, BuildMenuItems()",true);
            try
            {
                // A rebuild starts command indices at zero again and makes new icon handles, so
                // old actions are dropped and old bitmaps deleted first.
                commandActions.Clear();
                ClearBitmapHandles();

                // 使用DB判断是否登录
                ShareDBFileReader shareDBFileReader = DBShareFileReaderHelper.InstanceShareDosFileName;
                // Login is checked again here because the state may have changed since
                // CanShowMenu; an empty list adds no items.
                if (!shareDBFileReader.IsUserLoggedIn())
                {
                    // 未登录，不显示菜单
                    return new List<NativeMenuItem>();
                }

                // 创建主菜单项（每次调用都重新创建）
                ToolStripMenuItem driveMenuItem = new ToolStripMenuItem
                {
                    Text = LocalizationService.Instance.GetString("SysTitle"),
                    Image = Resource.ShellExtensionMenu
                };
                // The search branch is chosen only on a background click; otherwise
                // shellMenusHelper is the one built for the single selected item.
                if (this.showMenuType == ENUM_SHOW_MENU_TYPE.showSearchMenu)
                {
                    // 空白区右键 else is FS window
                    // 菜单项和搜索菜单共用合并一个方法，以免弹出两次会话对话框
                    if (this._bCreateFolderMenu)
                    {
                        //-创建文件夹- 仅当在审计中有权限时可放
                        shellMenusHelper.CreateFolderMenuItem(driveMenuItem, false);
                    }
                    // The create-folder entry, if any, is added before the search submenus, so it
                    // appears first in the dropdown.
                    this.searchMenu.CreateSubMenus(driveMenuItem , false);
                }
                else
                {
                    // 创建子菜单项
                    shellMenusHelper.CreateSubMenus(driveMenuItem , false);
                }

                // 转换为NativeMenuItem
                NativeMenuItem convertedItem = ConvertMenuItem(driveMenuItem);
                
                // 返回菜单项列表
                return new List<NativeMenuItem>
                {
                    new NativeMenuItem { IsSeparator = true },
                    convertedItem,
                    new NativeMenuItem { IsSeparator = true }
                };
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("ShellExtensionMenu, BuildMenuItems(), ex=" + ex.Message, true);
                // Any failure while building yields an empty list, so Explorer shows no item
                // instead of a partial menu.
                return new List<NativeMenuItem>();
            }
        }

        protected override void ExecuteMenuCommand(int commandIndex)
        {
            // Out-of-range indices, including negatives, are ignored without error.
            if (commandIndex < 0 || commandIndex >= commandActions.Count)
            {
                return;
            }
            // Example: children [A, separator, Sub[B, C], D] produce actions A=0, B=1, C=2, D=3;
            // separators and submenu parents get no index.
            var action = commandActions[commandIndex];
            if (action != null)
            {
                action();
            }
        }

        // Check if the shell extension feature is enabled
        private bool IsSupportShellExtesion()
        {
            return ShellFeatureSupportHelper.IsShellExtensionEnabled();
        }

        // Convert ToolStripMenuItem to NativeMenuItem
        private NativeMenuItem ConvertMenuItem(ToolStripMenuItem item)
        {
            var result = new NativeMenuItem
            {
                Text = item.Text,
                Enabled = item.Enabled,
                BitmapHandle = CreateBitmapHandle(item.Image)
            };

            // Depth-first walk: a child submenu is fully numbered before the next sibling, which
            // fixes the index order used by ExecuteMenuCommand.
            foreach (ToolStripItem child in item.DropDownItems)
            {
                if (child is ToolStripSeparator)
                {
                    result.Children.Add(new NativeMenuItem { IsSeparator = true });
                    continue;
                }

                // Children that are neither separators nor ToolStripMenuItem are skipped and get
                // no native item.
                var childItem = child as ToolStripMenuItem;
                if (childItem != null)
                {
                    if (childItem.DropDownItems.Count > 0)
                    {
                        // Recursive for submenus
                        var convertedSubItem = ConvertMenuItem(childItem);
                        result.Children.Add(convertedSubItem);
                    }
                    else
                    {
                        // Leaf node with action
                        var leafItem = new NativeMenuItem
                        {
                            Text = childItem.Text,
                            Enabled = childItem.Enabled,
                            BitmapHandle = CreateBitmapHandle(childItem.Image)
                        };
                        // Enabled is checked again when the command runs, and PerformClick raises
                        // the Click handlers the menu helpers attached to the item.
                        commandActions.Add(() => 
                        { 
                            if (childItem.Enabled) 
                            { 
                                childItem.PerformClick(); 
                            } 
                        });
                        result.Children.Add(leafItem);
                    }
                }
            }

            return result;
        }

        private IntPtr CreateBitmapHandle(Image image)
        {
            // Items without an image get a zero handle, and nothing is added to bitmapHandles.
            if (image == null)
            {
                return IntPtr.Zero;
            }

            // Create 16x16 bitmap with high quality
            using (Bitmap originalBmp = new Bitmap(16, 16, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(originalBmp))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.DrawImage(image, new Rectangle(0, 0, 16, 16), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                }

                // Create DIB section bitmap
                BITMAPINFO bmi = new BITMAPINFO();
                bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                bmi.bmiHeader.biWidth = 16;
                // A negative height makes a top-down DIB, so row 0 is the top row, the same order
                // in which LockBits returns rows.
                bmi.bmiHeader.biHeight = -16; // Top-down DIB
                bmi.bmiHeader.biPlanes = 1;
                bmi.bmiHeader.biBitCount = 32;
                bmi.bmiHeader.biCompression = BI_RGB;
                // 16 x 16 pixels x 4 bytes = 1024 bytes, the size of the pixel buffer copied
                // below.
                bmi.bmiHeader.biSizeImage = 16 * 16 * 4;
                bmi.bmiHeader.biXPelsPerMeter = 0;
                bmi.bmiHeader.biYPelsPerMeter = 0;
                bmi.bmiHeader.biClrUsed = 0;
                bmi.bmiHeader.biClrImportant = 0;

                IntPtr hDIB = CreateDIBSection(IntPtr.Zero, ref bmi, DIB_RGB_COLORS, out IntPtr bits, IntPtr.Zero, 0);
                // If the DIB section can't be created, GetHbitmap is used instead; that handle is
                // tracked too, so it is still freed later.
                if (hDIB == IntPtr.Zero)
                {
                    // Fallback to standard GetHbitmap
                    hDIB = originalBmp.GetHbitmap();
                    bitmapHandles.Add(hDIB);
                    return hDIB;
                }

                // Convert to premultiplied BGRA format
                Rectangle rect = new Rectangle(0, 0, 16, 16);
                // Locking as Format32bppArgb returns straight (non-premultiplied) alpha from the
                // premultiplied canvas, so the loop below premultiplies once for the DIB.
                BitmapData bmpData = originalBmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int size = 16 * 16 * 4;
                    byte[] sourceData = new byte[size];
                    byte[] destData = new byte[size];
                    Marshal.Copy(bmpData.Scan0, sourceData, 0, size);

                    // The source offset uses the stride GDI+ reports, while the destination rows
                    // are packed at 64 bytes each.
                    int srcStride = bmpData.Stride;
                    int destStride = 16 * 4;

                    for (int y = 0; y < 16; y++)
                    {
                        int srcOffset = y * srcStride;
                        int destOffset = y * destStride;
                        for (int x = 0; x < 16; x++)
                        {
                            int srcIdx = srcOffset + x * 4;
                            int destIdx = destOffset + x * 4;

                            // Bytes are read in B, G, R, A order, the in-memory layout of 32bpp
                            // ARGB data.
                            byte b = sourceData[srcIdx];
                            byte g = sourceData[srcIdx + 1];
                            byte r = sourceData[srcIdx + 2];
                            byte a = sourceData[srcIdx + 3];

                            // For fully transparent pixels, ensure premultiplied black (0,0,0,0)
                            if (a == 0)
                            {
                                byte black = 0;
                                b = black;
                                g = black;
                                r = black;
                            }
                            else if (a < 255)
                            {
                                // Premultiply RGB by alpha
                                r = (byte)(r * a / 255);
                                g = (byte)(g * a / 255);
                                b = (byte)(b * a / 255);
                            }

                            destData[destIdx] = b;
                            destData[destIdx + 1] = g;
                            destData[destIdx + 2] = r;
                            destData[destIdx + 3] = a;
                        }
                    }
                    // The converted pixels go into the memory that CreateDIBSection returned
                    // through bits.
                    Marshal.Copy(destData, 0, bits, size);
                }
                finally
                {
                    // Unlocking runs in finally, so the bitmap is released even if the copy
                    // throws.
                    originalBmp.UnlockBits(bmpData);
                }

                bitmapHandles.Add(hDIB);
                return hDIB;
            }
        }

        private void ClearBitmapHandles()
        {
            // Each handle is deleted once, and the list is then cleared so a later call can't
            // delete the same handle again.
            foreach (var handle in bitmapHandles)
            {
                if (handle != IntPtr.Zero)
                {
                    DeleteObject(handle);
                }
            }
            bitmapHandles.Clear();
        }

        ~CloudContextMenu()
        {
            // Frees any handles still held from the last BuildMenuItems call when the object is
            // collected.
            ClearBitmapHandles();
        }

        #region Registration

        /// <summary>
        /// Runs during COM registration of the assembly and registers the same CLSID under three
        /// handler names, for files, directories and directory backgrounds.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterClass(Type t)
        {
            ContextMenuRegistrationHelper.RegisterForFiles(FilesHandlerName, Clsid, "TelnoVo.ShellExtensionMenu");
            ContextMenuRegistrationHelper.RegisterForDirectory(DirectoryHandlerName, Clsid, "TelnoVo.ShellExtensionMenu");
            ContextMenuRegistrationHelper.RegisterForDirectoryBackground(DirectoryBackgroundHandlerName, Clsid, "TelnoVo.ShellExtensionMenu");
        }

        /// <summary>
        /// Removes all three registrations written by RegisterClass, using the same names and
        /// CLSID.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterClass(Type t)
        {
            ContextMenuRegistrationHelper.UnregisterForFiles(FilesHandlerName, Clsid);
            ContextMenuRegistrationHelper.UnregisterForDirectory(DirectoryHandlerName, Clsid);
            ContextMenuRegistrationHelper.UnregisterForDirectoryBackground(DirectoryBackgroundHandlerName, Clsid);
        }

        #endregion

        #region Win32 Interop

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, [In] ref BITMAPINFO pbmi, uint iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        /// <summary>
        /// Both are zero in Win32: colour data as literal RGB values and an uncompressed bitmap.
        /// </summary>
        private const uint DIB_RGB_COLORS = 0;
        private const uint BI_RGB = 0;

        /// <summary>
        /// Field order and sizes follow the Win32 BITMAPINFOHEADER; biSize is filled from
        /// Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Only the header is declared; a 32-bit BI_RGB bitmap needs no colour table.
        /// </summary>
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
        }

        #endregion
    }
}
