// Stand-in for Windows Explorer (not product code): loads the shell extension DLLs and drives
// them the way Explorer does. It registers each COM class (its [ComRegisterFunction], as regsvr32
// does), finds the handlers through the registry keys Explorer reads, then for each path given:
// the overlays (GetOverlayInfo and GetPriority once, IsMemberOf per path), and the context menu of
// a file, of a folder and of the folder's background (IShellExtInit.Initialize, QueryContextMenu,
// then InvokeCommand on every enabled item, each in a fresh menu as a new right-click). At the end it
// unregisters the classes ([ComUnregisterFunction]) unless --keep is given.
// Usage: mono ExplorerHost.exe [--keep] <extension.dll>... <file-or-folder>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SEShared;

namespace ExplorerHost
{
    internal class Program
    {
        private const uint IdCmdFirst = 1;
        private const uint IdCmdLast = 0x7FFF;
        private static readonly Dictionary<Guid, Type> classes = new Dictionary<Guid, Type>();

        private static int Main(string[] args)
        {
            bool keep = args.Contains("--keep");
            List<string> dlls = args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
            List<string> paths = args.Where(a => a != "--keep" && !dlls.Contains(a)).ToList();
            if (dlls.Count == 0)
            {
                Console.WriteLine("usage: ExplorerHost.exe [--keep] <extension.dll>... <file-or-folder>...");
                return 1;
            }

            // Like the COM host, each extension finds its dependencies beside it (also those named
            // only by name at run time, such as its resource reader).
            List<string> folders = dlls.Select(d => Path.GetDirectoryName(Path.GetFullPath(d))).Distinct().ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = new AssemblyName(e.Name).Name + ".dll";
                string found = folders.Select(f => Path.Combine(f, file)).FirstOrDefault(File.Exists);
                return found == null ? null : Assembly.LoadFrom(found);
            };
            foreach (string dll in dlls)
            {
                LoadAndRegister(Path.GetFullPath(dll));
            }
            try
            {
                ShowOverlays(paths);
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        ShowMenus("folder " + path, "Directory", path, new[] { path });
                        ShowMenus("background of " + path, @"Directory\Background", path, new string[0]);
                    }
                    else
                    {
                        // Explorer also reads handlers under AllFilesystemObjects and the file
                        // type's own class key, and under Folder for folders; this stub reads only
                        // * for files and Directory for folders.
                        ShowMenus("file " + path, "*", Path.GetDirectoryName(path), new[] { path });
                    }
                }
            }
            finally
            {
                if (!keep)
                {
                    foreach (Type type in classes.Values)
                    {
                        CallMarked(type, typeof(ComUnregisterFunctionAttribute));
                        Console.WriteLine("unregistered " + type.FullName);
                    }
                }
            }
            return 0;
        }

        // regsvr32: every public COM-visible class with a CLSID, and its registration function.
        private static void LoadAndRegister(string dll)
        {
            Assembly assembly = Assembly.LoadFrom(dll);
            foreach (Type type in assembly.GetExportedTypes())
            {
                GuidAttribute guid = type.GetCustomAttribute<GuidAttribute>();
                ComVisibleAttribute visible = type.GetCustomAttribute<ComVisibleAttribute>();
                if (type.IsAbstract || guid == null || visible == null || !visible.Value)
                {
                    continue;
                }
                classes[new Guid(guid.Value)] = type;
                // regsvr32 on a .NET COM host also writes each class's HKCR\CLSID keys; this stub
                // writes none and keeps the type only in classes, which is all Create looks at.
                CallMarked(type, typeof(ComRegisterFunctionAttribute));
                Console.WriteLine("registered {0} {{{1}}} from {2}", type.FullName, guid.Value, Path.GetFileName(dll));
            }
        }

        private static void CallMarked(Type type, Type attribute)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.IsDefined(attribute, false))
                {
                    method.Invoke(null, new object[] { type });
                }
            }
        }

        // CoCreateInstance stand-in: the class registered under the CLSID.
        private static object Create(string clsid)
        {
            Type type;
            return classes.TryGetValue(new Guid(clsid), out type) ? Activator.CreateInstance(type) : null;
        }

        private static void ShowOverlays(List<string> paths)
        {
            using (RegistryKey identifiers = Registry.LocalMachine.OpenSubKey(IconOverlayRegistrationHelper.OverlayIdentifiersKeyPath))
            {
                if (identifiers == null)
                {
                    return;
                }
                // Explorer has room for only 15 overlays and drops the identifiers past that; this
                // stub calls every one.
                foreach (string name in identifiers.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal))
                {
                    string clsid;
                    using (RegistryKey key = identifiers.OpenSubKey(name))
                    {
                        clsid = key.GetValue(string.Empty) as string;
                    }
                    IShellIconOverlayIdentifier overlay = clsid == null ? null : Create(clsid) as IShellIconOverlayIdentifier;
                    if (overlay == null)
                    {
                        continue;
                    }
                    IntPtr buffer = Marshal.AllocHGlobal(260 * 2);
                    try
                    {
                        int index;
                        uint flags;
                        int hr = overlay.GetOverlayInfo(buffer, 260, out index, out flags);
                        string icon = hr == 0 ? Marshal.PtrToStringUni(buffer) : "";
                        int priority;
                        overlay.GetPriority(out priority);
                        Console.WriteLine("overlay \"{0}\" {1}: GetOverlayInfo hr=0x{2:X8} icon={3} index={4} flags={5}; GetPriority {6}",
                            name, clsid, hr, icon, index, flags, priority);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                    foreach (string path in paths)
                    {
                        uint attributes = (uint)File.GetAttributes(path);
                        int member = overlay.IsMemberOf(path, attributes);
                        Console.WriteLine("  IsMemberOf {0}: {1}", path, member == 0 ? "S_OK (shown)" : "S_FALSE");
                    }
                }
            }
        }

        private static void ShowMenus(string title, string fileClass, string folder, string[] selection)
        {
            using (RegistryKey handlers = Registry.ClassesRoot.OpenSubKey(fileClass + @"\shellex\ContextMenuHandlers"))
            {
                if (handlers == null)
                {
                    return;
                }
                foreach (string name in handlers.GetSubKeyNames())
                {
                    string clsid;
                    using (RegistryKey key = handlers.OpenSubKey(name))
                    {
                        clsid = key.GetValue(string.Empty) as string;
                    }
                    NativeContextMenuBase menu = OpenMenu(clsid, folder, selection);
                    if (menu == null)
                    {
                        continue;
                    }
                    Console.WriteLine("menu of {0} ({1}):", title, name);
                    Print(menu.MenuItems, "  ");
                    foreach (int index in Leaves(menu.MenuItems).Where(i => i.Enabled).Select(i => i.CommandIndex).ToList())
                    {
                        NativeContextMenuBase clicked = OpenMenu(clsid, folder, selection);
                        NativeMenuItem item = Leaves(clicked.MenuItems).First(i => i.CommandIndex == index);
                        Console.WriteLine("  click [{0}] {1}: hr=0x{2:X8}", index, item.Text, Invoke((IContextMenu)clicked, index));
                    }
                }
            }
        }

        // A right-click: a new handler instance, Initialize, QueryContextMenu.
        private static NativeContextMenuBase OpenMenu(string clsid, string folder, string[] selection)
        {
            object handler = clsid == null ? null : Create(clsid);
            NativeContextMenuBase menu = handler as NativeContextMenuBase;
            if (menu == null)
            {
                return null;
            }
            if (selection.Length > 0)
            {
                ((IShellExtInit)handler).Initialize(IntPtr.Zero, new HDropDataObject(selection), IntPtr.Zero);
            }
            else
            {
                // A background click gets the folder's PIDL; this stand-in has no shell namespace to
                // make one, so it hands over the path that Initialize would resolve it to.
                menu.Initialize(folder, selection);
            }
            ((IContextMenu)handler).QueryContextMenu(IntPtr.Zero, 0, IdCmdFirst, IdCmdLast, 0);
            // The QueryContextMenu call above passes a null menu and zero flags where Explorer
            // passes a real menu handle, an insertion index and CMF flags, so the items are read
            // from MenuItems instead of a Win32 menu.
            return menu;
        }

        // CMINVOKECOMMANDINFO with lpVerb = MAKEINTRESOURCE(command offset).
        private static int Invoke(IContextMenu menu, int index)
        {
            int size = 4 + 4 + IntPtr.Size * 4 + 4 + 4 + IntPtr.Size;
            IntPtr info = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(new byte[size], 0, info, size);
                Marshal.WriteInt32(info, 0, size);
                // Explorer also fills hwnd, nShow and other members; here every member but cbSize
                // and lpVerb stays zero from the copy above, so the handler gets a null owner
                // window and nShow 0.
                Marshal.WriteIntPtr(info, 8 + IntPtr.Size, new IntPtr(index));
                return menu.InvokeCommand(info);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        private static IEnumerable<NativeMenuItem> Leaves(IEnumerable<NativeMenuItem> items)
        {
            foreach (NativeMenuItem item in items)
            {
                if (item.IsLeaf && item.CommandIndex >= 0)
                {
                    yield return item;
                }
                foreach (NativeMenuItem leaf in Leaves(item.Children))
                {
                    yield return leaf;
                }
            }
        }

        private static void Print(IEnumerable<NativeMenuItem> items, string indent)
        {
            foreach (NativeMenuItem item in items)
            {
                if (item.IsSeparator)
                {
                    Console.WriteLine(indent + "----");
                    continue;
                }
                Console.WriteLine("{0}{1}{2}{3}", indent, item.IsLeaf ? "[" + item.CommandIndex + "] " : "", item.Text, item.Enabled ? "" : " (disabled)");
                Print(item.Children, indent + "    ");
            }
        }
    }
}
