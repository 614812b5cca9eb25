/*
 * Checks TorveRia.exe's install, uninstall and cleanup commands by running it under mono as a
 * child process. Each test then inspects the registry and the files it left behind. The
 * constructor copies each extension's assembly to a ".comhost.dll" file next to it in Bin, and
 * Dispose removes the temp Root after every test. The static constructor points the Mono registry
 * at Root before any registry access, and the child inherits that variable, so both processes read
 * and write one store. Keys builds each extension's expected registry paths and checks that the
 * default value is the extension's CLSID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TALRORO;
using Xunit;

namespace TorveRia.Tests
{
    // Runs TorveRia.exe under Mono as a separate program, with the regsvr32 stand-in, on the extension DLLs in the
    // test's output folder (its working folder); the Mono registry and the local app data go to a temp folder.
    public class TorveRiaTests : IDisposable
    {
        /// <summary>
        /// The process id keeps concurrent test processes apart. Tests in one process share Root,
        /// and each test recreates it and deletes it.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "TorveRia.Tests." + Process.GetCurrentProcess().Id);
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly Type[] Extensions = { typeof(CloudContextMenu), typeof(LockByOther), typeof(LockByOwner), typeof(DropBoxIconOverlay) };

        static TorveRiaTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public TorveRiaTests()
        {
            Directory.CreateDirectory(Root);
            foreach (Type type in Extensions)
            {
                // Overwriting makes a fresh copy for each test even when an earlier test left the
                // file in place.
                File.Copy(Path.Combine(Bin, type.Assembly.GetName().Name + ".dll"), ComHost(type), true); // the COM host stand-in that TorveRia registers
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        static string ComHost(Type type)
        {
            return Path.Combine(Bin, type.Assembly.GetName().Name + ".comhost.dll");
        }

        // Where TorveRia moves the unregistered DLLs, named as it names it.
        static string MovedFolder
        {
            get { return Path.Combine(Root, "data") + "\\WellaNo\\tmpShellDLLs"; }
        }

        // For each key the extension's own [ComRegisterFunction] writes: whether it holds the extension's CLSID.
        static bool[] Keys(Type type)
        {
            // The context menu has three keys under HKCR (Files, Directory and Background); each
            // overlay has one under HKLM. The overlay key name is the type name with "IconOverlay"
            // removed, so DropBoxIconOverlay gives "...aTALRORODriveDropBox" and LockByOwner stays
            // as it is. The leading spaces are part of the key name.
            const string menu = @"\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenu";
            string[] paths = type == typeof(CloudContextMenu)
                ? new[] { "*" + menu + "Files", "Directory" + menu + "Directory", @"Directory\Background" + menu + "Background" }
                : new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\     aTALRORODrive" + type.Name.Replace("IconOverlay", "") };
            RegistryKey root = type == typeof(CloudContextMenu) ? Registry.ClassesRoot : Registry.LocalMachine;
            return paths.Select(path =>
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    // The "B" format wraps the GUID in braces. The comparison ignores case, and a
                    // missing key or a non-string value counts as not held.
                    return key != null && string.Equals(type.GUID.ToString("B"), key.GetValue("") as string, StringComparison.OrdinalIgnoreCase);
                }
            }).ToArray();
        }

        static bool Registered(Type type)
        {
            // True only when every key of the extension holds its CLSID, so the context menu needs
            // all three.
            return Keys(type).All(held => held);
        }

        static bool AnyKeyLeft(Type type)
        {
            return Keys(type).Any(held => held);
        }

        static string Run(params string[] args)
        {
            // Arguments are joined with spaces without quoting, so each argument must not contain
            // spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "TorveRia.exe") + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = Bin,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // REGSVR32_PATH names the regsvr32.exe in Bin, and XDG_DATA_HOME places the local app
            // data under Root/data.
            start.EnvironmentVariables["REGSVR32_PATH"] = Path.Combine(Bin, "regsvr32.exe");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a child that fills the
                // pipe cannot block while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Install_WritesTheExtensionsKeys()
        {
            Run("install");

            Assert.All(Extensions, type => Assert.True(Registered(type), type.Name));
        }

        [Fact]
        public void Install_WithAFilter_TouchesOnlyTheMatchingDll()
        {
            Run("install", "lockbyowner");

            // The lowercase filter still selects LockByOwner. Where keeps the order of Extensions,
            // so only a single match can equal the array.
            Assert.Equal(new[] { typeof(LockByOwner) }, Extensions.Where(Registered));
        }

        [Fact]
        public void Uninstall_RemovesTheKeysAndMovesTheDllsAside()
        {
            Run("install");
            Run("uninstall");

            Assert.DoesNotContain(Extensions, AnyKeyLeft);
            // Uninstall must remove the ".comhost.dll" copies from Bin and leave one file per
            // extension in MovedFolder.
            Assert.DoesNotContain(Extensions, type => File.Exists(ComHost(type)));
            Assert.Equal(Extensions.Length, Directory.GetFiles(MovedFolder).Length);
        }

        [Fact]
        public void DeleteAllDllFiles_EmptiesTheFolderTheDllsWereMovedTo()
        {
            Run("uninstall");
            Run("deleteAllDllFiles");

            Assert.Empty(Directory.GetFiles(MovedFolder));
        }

        [Fact]
        public void Quiet_PrintsNothing()
        {
            // "/q" must produce an empty standard output while still registering everything.
            Assert.Equal("", Run("install", "/q"));
            Assert.All(Extensions, type => Assert.True(Registered(type), type.Name));
        }

        [Fact]
        public void NoArguments_DoesNothing()
        {
            // Without arguments nothing may be registered, and the copies in Bin must stay in
            // place.
            Run();

            Assert.DoesNotContain(Extensions, AnyKeyLeft);
            Assert.All(Extensions, type => Assert.True(File.Exists(ComHost(type)), type.Name));
        }
    }
}
