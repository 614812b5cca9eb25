// Stand-in for the Windows program regsvr32.exe, for TorveRia, which points at it with the
// environment variable REGSVR32_PATH. Usage: regsvr32 [/s] [/u] <dll>.
// It registers a .NET COM server DLL the way regsvr32 does with the DLL's COM host (X.comhost.dll,
// which serves the managed X.dll beside it) and the way RegAsm does for a managed DLL: it loads the
// assembly with reflection and, for each public COM-visible class with a Guid, writes or removes the
// HKCR\CLSID\{guid} keys and calls the class's [ComRegisterFunction] / [ComUnregisterFunction].
// Exit codes as regsvr32: 0 done, 1 bad arguments, 3 the DLL cannot be loaded, 5 registration failed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegSvr32
{
    class Program
    {
        const string ComHostSuffix = ".comhost.dll";

        static int Main(string[] args)
        {
            bool silent = args.Any(a => a.Equals("/s", StringComparison.OrdinalIgnoreCase));
            bool unregister = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase));
            string dllPath = args.FirstOrDefault(a => !a.Equals("/s", StringComparison.OrdinalIgnoreCase) && !a.Equals("/u", StringComparison.OrdinalIgnoreCase));
            string api = unregister ? "DllUnregisterServer" : "DllRegisterServer";
            if (dllPath == null)
            {
                Report(silent, "Usage: regsvr32 [/s] [/u] <dll>");
                return 1;
            }

            dllPath = Path.GetFullPath(dllPath);
            string assemblyPath = dllPath;
            if (dllPath.EndsWith(ComHostSuffix, StringComparison.OrdinalIgnoreCase))
            {
                assemblyPath = dllPath.Substring(0, dllPath.Length - ComHostSuffix.Length) + ".dll";
            }

            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                Report(silent, "LoadLibrary(\"" + dllPath + "\") failed: " + ex.Message);
                return 3;
            }

            try
            {
                foreach (Type type in assembly.GetExportedTypes().Where(IsComClass))
                {
                    if (unregister)
                    {
                        CallRegistrationFunction(type, typeof(ComUnregisterFunctionAttribute));
                        DeleteClassKeys(type);
                    }
                    else
                    {
                        WriteClassKeys(type, dllPath, assemblyPath);
                        CallRegistrationFunction(type, typeof(ComRegisterFunctionAttribute));
                    }
                }
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Report(silent, api + " in " + dllPath + " failed: " + inner.Message);
                return 5;
            }

            Report(silent, api + " in " + dllPath + " succeeded.");
            return 0;
        }

        // As the COM host's class map: public classes marked [ComVisible(true)] with a [Guid] and a default constructor.
        static bool IsComClass(Type type)
        {
            ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false);
            return type.IsClass && !type.IsAbstract && visible != null && visible.Value
                && type.IsDefined(typeof(GuidAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null;
        }

        static string ClsidKey(Type type)
        {
            return @"CLSID\" + type.GUID.ToString("B").ToUpperInvariant();
        }

        static string ProgId(Type type)
        {
            ProgIdAttribute attribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
            return attribute != null ? attribute.Value : type.FullName;
        }

        static void WriteClassKeys(Type type, string serverPath, string assemblyPath)
        {
            string clsid = type.GUID.ToString("B").ToUpperInvariant();
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ClsidKey(type)))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                {
                    server.SetValue("", serverPath);
                    server.SetValue("ThreadingModel", "Both");
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", type.Assembly.FullName);
                    server.SetValue("CodeBase", new Uri(assemblyPath).AbsoluteUri);
                }
                using (RegistryKey progIdKey = key.CreateSubKey("ProgId"))
                {
                    progIdKey.SetValue("", ProgId(type));
                }
            }
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ProgId(type)))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey clsidKey = key.CreateSubKey("CLSID"))
                {
                    clsidKey.SetValue("", clsid);
                }
            }
        }

        static void DeleteClassKeys(Type type)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(ClsidKey(type), false);
            Registry.ClassesRoot.DeleteSubKeyTree(ProgId(type), false);
        }

        // As RegAsm: the first static method marked with the attribute, on the class or else on its nearest base class.
        static void CallRegistrationFunction(Type type, Type attributeType)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo method = current.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.IsDefined(attributeType, false));
                if (method != null)
                {
                    method.Invoke(null, new object[] { type });
                    return;
                }
            }
        }

        static void Report(bool silent, string message)
        {
            if (!silent)
            {
                Console.WriteLine(message);
            }
        }
    }
}
