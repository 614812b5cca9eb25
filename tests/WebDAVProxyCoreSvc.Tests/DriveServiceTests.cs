/*
 * Runs the drive service inside the test process against a local cloud server, and checks mapping,
 * file I/O, renames, deletes, cloud locks, logon and logoff, driver repair and drive records end
 * to end. ServiceFixture, shared by every test in the class, starts the cloud server, adds and
 * logs on user ann, installs the program's drive mapper and starts the service on a free port.
 * Tests reach the service through EXECUTE commands carrying x-WinSSID, through WebDAV requests
 * whose Host names the user, and through Driver calls into dokan2.dll that act as an application
 * on a mounted drive. Lock checks read the cloud store's lock list under lock(svc.Cloud.Store) and
 * poll with WaitFor, since the service takes and drops locks after delays. Each test maps its own
 * drive letter and uses its own file names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CloudStub;
using DataContract;
using DataContract.Command;
using DokanFS;
using DriveProxyCore.Command.MapDrive;
using DriveSvc.FuncLIb.StorageProvider;
using Newtonsoft.Json.Linq;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;
using WebDAVProxyCoreSvc;
using Xunit;

namespace WebDAVProxyCoreSvc.Tests
{
    /// <summary>
    /// The drive service in this process against the cloud server stand-in, with one logged-on user;
    /// drives are driven through the Dokan stand-in's driver-side entries.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Sent as x-WinSSID on every EXECUTE command, and used as the prefix of the settings file
        /// the lock-notice test writes for the desktop app's session.
        /// </summary>
        public const string WinSSID = "S-1-5-21-1000-1001";
        public readonly CloudServer Cloud = new CloudServer();
        public readonly ServiceMgr Service = new ServiceMgr();
        /// <summary>
        /// Chosen by FreePort when the fixture is built, before the service starts on it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly long CustomerID;
        public readonly string CacheRoot = Path.Combine(Path.GetTempPath(), "svc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The cloud server starts on port 0, so its chosen Port is known before UrlBase points at
        /// it. The cache root is set before the logon. The drive mapper is installed before
        /// StartService.
        /// </summary>
        public ServiceFixture()
        {
            Cloud.Start(0);
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:" + Cloud.Port;
            TALRORO.Common.Util.WebDAVCacheDir.SetCacheRootPath(CacheRoot);
            // The id the cloud store gives ann; it is the customer id of every drive command and
            // the leading number of the default WebDAV host.
            CustomerID = Cloud.Store.AddUser("ann", "pw1", "ann@example.org").Id;
            LogOn();
            EXECUTE.DriveMapper = Program.CreateDriveMapper();
            Service.StartService(Port);
        }

        /// <summary>
        /// Static so that tests which log off or switch users can restore ann's session; on failure
        /// the assertion message carries the logon's Description.
        /// </summary>
        public static void LogOn()
        {
            var logon = SvcAPIUtil.RunSync(new APILogon("ann", "pw1", false, "DEV1"));
            Assert.True(logon.Result, logon.Description);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port, which is read from the
        /// endpoint and released by Stop for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A command is an HTTP request with the custom method EXECUTE, the command name as path
        /// and the body serialized to JSON. Only the HTTP status is asserted here; callers read the
        /// command's outcome from the Result and status fields of the returned JSON.
        /// </summary>
        public JObject Execute(string method, object body)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("EXECUTE"), $"http://127.0.0.1:{Port}/{method}");
                request.Headers.Add("x-WinSSID", WinSSID);
                request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8);
                var response = client.Send(request);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>A WebDAV request of the user's, as the WebDAV client sends it.</summary>
        public HttpResponseMessage WebDAV(string method, string path, string body = null, string host = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{Port}{path}");
                // The default host, CustomerID followed by .tok.drive.local.test, is read by the
                // request parser as user CustomerID with token tok, as the host theory in
                // HttpParsingTests shows for 42.tok.b.c.d. The console test passes a 127.x.0.1
                // address instead.
                request.Headers.Host = host ?? CustomerID + ".tok.drive.local.test";
                if (body != null)
                {
                    request.Content = new StringContent(body);
                }
                return client.Send(request);
            }
        }

        /// <summary>
        /// cloudPath defaults to the cloud root and the drive name is always Cloud; a false Result
        /// fails the test with the service's Description.
        /// </summary>
        public void Map(string letter, string cloudPath = "\\")
        {
            var mapped = Execute("DRIVEMGR_MAPD", new { driveLetter = letter, driveName = "Cloud", cloudPath, customerID = CustomerID.ToString() });
            Assert.True((bool)mapped["Result"], (string)mapped["Description"]);
        }

        /// <summary>
        /// The result is not checked, so a test's clean-up step does not fail on an unmap error.
        /// </summary>
        public void Unmap(string letter)
        {
            Execute("DRIVEMGR_UMAP", new { driveLetter = letter, customerID = CustomerID.ToString() });
        }

        /// <summary>
        /// A new Windows folder (windir) with its drivers folder, and the stand-ins of sc.exe and cmd.exe
        /// (beside the program) on the PATH, as DokanManager's driver repair finds them on Windows.
        /// </summary>
        public string NewWindowsFolder()
        {
            // Each call makes a new windir under the cache root and sets the windir variable for
            // the whole process, so each driver test starts from an empty drivers folder.
            string windir = Path.Combine(CacheRoot, "Windows" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(windir, "System32", "drivers"));
            Environment.SetEnvironmentVariable("windir", windir);
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The program folder is put in front of PATH only when it is not already first, so
            // repeated calls do not grow PATH.
            if (!path.StartsWith(AppContext.BaseDirectory))
            {
                Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + path);
            }
            return windir;
        }

        public void Dispose()
        {
            // The service is stopped before the cloud server it calls.
            Service.StopServie();
            Cloud.Stop();
        }
    }

    /// <summary>The Dokan stand-in's driver side (stubs/Dokan/dokan2.c): application I/O on a mounted drive.</summary>
    internal static class Driver
    {
        /// <summary>
        /// Windows access masks GENERIC_READ, GENERIC_WRITE and DELETE. The next two lines hold the
        /// NT create dispositions FILE_OPEN, FILE_CREATE and FILE_OVERWRITE_IF, and the create
        /// options FILE_DIRECTORY_FILE, FILE_NON_DIRECTORY_FILE and FILE_SYNCHRONOUS_IO_NONALERT.
        /// Calls return NTSTATUS values, 0 meaning success, and a failed open returns IntPtr.Zero
        /// with its code in status.
        /// </summary>
        public const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x10000;
        public const uint FileOpen = 1, FileCreate = 2, FileOverwriteIf = 5;
        public const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, SynchronousIo = 0x20;

        /// <summary>
        /// processId is the process reported for the open. Tests pass this process's id, the ids of
        /// real sleep processes, or plain numbers such as 1001 and 1002, so that the service sees
        /// opens from distinct processes.
        /// </summary>
        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DokanStubCreateFile(string mountPoint, string fileName, uint desiredAccess, uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions, uint processId, out int status);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubReadFile(IntPtr h, byte[] buffer, uint length, long offset, out int read);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubWriteFile(IntPtr h, byte[] buffer, uint length, long offset, out int written);

        /// <summary>
        /// The names are written into the caller's char buffer, separated by newlines, as List
        /// reads them.
        /// </summary>
        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern int DokanStubFindFiles(IntPtr h, [Out] char[] names, uint maxChars);

        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern int DokanStubMoveFile(IntPtr h, string newName, int replace);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubSetDeletePending(IntPtr h);

        [DllImport("dokan2.dll")]
        public static extern void DokanStubCloseHandle(IntPtr h);

        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern int DokanStubGetVolumeInformation(IntPtr h, [Out] char[] label, uint labelChars, [Out] char[] fsName, uint fsNameChars);

        /// <summary>
        /// Creates the file with attributes 0x80 (FILE_ATTRIBUTE_NORMAL) and share mode 3 (read and
        /// write), writes the text at offset 0 and closes the handle. A processId of 0 or less uses
        /// this test process's id.
        /// </summary>
        public static void WriteNew(string mountPoint, string name, string text, int processId = 0)
        {
            IntPtr h = DokanStubCreateFile(mountPoint, name, GenericWrite, 0x80, 3, FileCreate, NonDirectoryFile | SynchronousIo, (uint)(processId > 0 ? processId : Environment.ProcessId), out int status);
            Assert.Equal(0, status);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Assert.Equal(0, DokanStubWriteFile(h, bytes, (uint)bytes.Length, 0, out _));
            DokanStubCloseHandle(h);
        }

        public static IntPtr Open(string mountPoint, string name, uint access, uint disposition, uint options, out int status)
        {
            // Every open here adds SynchronousIo, shares read and write, and names this test
            // process.
            return DokanStubCreateFile(mountPoint, name, access, 0x80, 3, disposition, options | SynchronousIo, (uint)Environment.ProcessId, out status);
        }

        public static string[] List(string mountPoint, string folder)
        {
            IntPtr h = Open(mountPoint, folder, GenericRead, FileOpen, DirectoryFile, out int status);
            Assert.Equal(0, status);
            // The listing fills a 4096-char buffer. Trailing NULs are trimmed and the text is
            // split on newlines with empty pieces dropped, so a.txt, newline, b.txt, newline, then
            // NULs gives exactly a.txt and b.txt.
            var names = new char[4096];
            Assert.Equal(0, DokanStubFindFiles(h, names, (uint)names.Length));
            DokanStubCloseHandle(h);
            return new string(names).TrimEnd('\0').Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one ServiceFixture for this class and dispose it after the
    /// last test. The cloud store, lock table and session left by one test are therefore seen by
    /// the next.
    /// </summary>
    public class DriveServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture svc;

        public DriveServiceTests(ServiceFixture svc)
        {
            this.svc = svc;
        }

        [Fact]
        public void ProgramAnswersOptionsAndStopsOnSigterm()
        {
            int port = ServiceFixture.FreePort();
            string exe = Path.Combine(AppContext.BaseDirectory, "WebDAVProxyCoreSvc.dll");
            // Starts the built program as a separate dotnet process with its own port and the
            // fixture's cloud address and cache root. It is stopped later with kill -TERM, so this
            // test needs a system with a kill command.
            var start = new ProcessStartInfo("dotnet", $"\"{exe}\" --port {port} --urlbase http://127.0.0.1:{svc.Cloud.Port} --cache \"{svc.CacheRoot}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(start))
            using (var client = new HttpClient())
            {
                try
                {
                    // ReadLine blocks until the program's first output line, which serves as the
                    // wait for its listener before OPTIONS is sent.
                    Assert.Contains("listening on 127.0.0.1:" + port, process.StandardOutput.ReadLine());
                    var options = client.Send(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{port}/"));
                    Assert.Equal(HttpStatusCode.OK, options.StatusCode);
                    Assert.Contains("PROPFIND", options.Content.Headers.Allow);

                    // After SIGTERM the program must exit within 10 s with code 0; the finally
                    // block kills it if an assertion failed first.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }

        [Fact]
        public void MappedDriveWritesToTheCloudAndUnmaps()
        {
            // Maps X: to the cloud root through Execute directly rather than Map, checking Result
            // with the Description as message.
            var mapped = svc.Execute("DRIVEMGR_MAPD", new { driveLetter = "X:", driveName = "Cloud", cloudPath = "\\", customerID = svc.CustomerID.ToString() });
            Assert.True((bool)mapped["Result"], (string)mapped["Description"]);

            IntPtr h = Driver.Open("X:", "\\note.txt", Driver.GenericWrite | Driver.GenericRead, Driver.FileCreate, Driver.NonDirectoryFile, out int status);
            Assert.Equal(0, status);
            byte[] text = Encoding.UTF8.GetBytes("hello drive");
            Assert.Equal(0, Driver.DokanStubWriteFile(h, text, (uint)text.Length, 0, out int written));
            Assert.Equal(text.Length, written);
            Driver.DokanStubCloseHandle(h);

            // closed: uploaded, so the cloud lists it, to the drive and to WebDAV, and a new handle reads it back
            Assert.Contains("note.txt", Driver.List("X:", "\\"));
            using (var client = new HttpClient())
            {
                // Depth 1 asks for the root and its direct children; 207 is the WebDAV
                // Multi-Status answer.
                var propfind = new HttpRequestMessage(new HttpMethod("PROPFIND"), $"http://127.0.0.1:{svc.Port}/");
                propfind.Headers.Host = svc.CustomerID + ".tok.drive.local.test";
                propfind.Headers.Add("Depth", "1");
                var listing = client.Send(propfind);
                Assert.Equal(207, (int)listing.StatusCode);
                Assert.Contains("note.txt", listing.Content.ReadAsStringAsync().Result);
            }
            h = Driver.Open("X:", "\\note.txt", Driver.GenericRead, Driver.FileOpen, Driver.NonDirectoryFile, out status);
            Assert.Equal(0, status);
            var back = new byte[64];
            // The 64-byte buffer is larger than the 11-byte text, so the read count bounds the
            // decoded string.
            Assert.Equal(0, Driver.DokanStubReadFile(h, back, (uint)back.Length, 0, out int read));
            Driver.DokanStubCloseHandle(h);
            Assert.Equal("hello drive", Encoding.UTF8.GetString(back, 0, read));

            var unmapped = svc.Execute("DRIVEMGR_UMAP", new { driveLetter = "X:", customerID = svc.CustomerID.ToString() });
            Assert.True((bool)unmapped["Result"]);
            // Once unmapped, the drive is gone, so an open fails and returns IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, Driver.Open("X:", "\\note.txt", Driver.GenericRead, Driver.FileOpen, 0, out status));
        }

        [Fact]
        public void RenameAndDeleteOnTheDriveReachTheCloud()
        {
            svc.Map("Y:");
            Driver.WriteNew("Y:", "\\draft.txt", "v1");

            // The rename is made on a handle opened with DELETE access, as Windows requires for a
            // rename, with replace 0.
            IntPtr h = Driver.Open("Y:", "\\draft.txt", Driver.Delete, Driver.FileOpen, Driver.NonDirectoryFile, out int status);
            Assert.Equal(0, status);
            Assert.Equal(0, Driver.DokanStubMoveFile(h, "\\final.txt", 0));
            Driver.DokanStubCloseHandle(h);

            h = Driver.Open("Y:", "\\final.txt", Driver.Delete, Driver.FileOpen, Driver.NonDirectoryFile, out status);
            Assert.Equal(0, status);
            // The delete is only marked on the handle and takes effect on close, so the listing is
            // taken after the handle is closed; neither the old name nor the new one may remain.
            Assert.Equal(0, Driver.DokanStubSetDeletePending(h));
            Driver.DokanStubCloseHandle(h);
            var names = Driver.List("Y:", "\\");
            Assert.DoesNotContain("final.txt", names);
            Assert.DoesNotContain("draft.txt", names);
            svc.Execute("DRIVEMGR_UMAP", new { driveLetter = "Y:", customerID = svc.CustomerID.ToString() });
        }

        [Fact]
        public void AnOpenThatTheHolderDoesNotShareIsRefused()
        {
            svc.Map("Z:");
            Driver.WriteNew("Z:", "\\held.txt", "x");
            // held by process 1001 for writing, sharing reads only
            IntPtr held = Driver.DokanStubCreateFile("Z:", "\\held.txt", Driver.GenericWrite, 0x80, 1, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, 1001, out int status);
            Assert.Equal(0, status);
            // Process 1002 asks for write while 1001 shares reads only (share mode 1), so the open
            // returns IntPtr.Zero. The read-only open from 1002 that follows is allowed by that
            // same share mode.
            Assert.Equal(IntPtr.Zero, Driver.DokanStubCreateFile("Z:", "\\held.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, 1002, out status));
            Assert.Equal(unchecked((int)0xC0000043), status); // STATUS_SHARING_VIOLATION
            IntPtr reader = Driver.DokanStubCreateFile("Z:", "\\held.txt", Driver.GenericRead, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, 1002, out status);
            Assert.Equal(0, status);
            Driver.DokanStubCloseHandle(reader);
            Driver.DokanStubCloseHandle(held);
            svc.Execute("DRIVEMGR_UMAP", new { driveLetter = "Z:", customerID = svc.CustomerID.ToString() });
        }

        [Fact]
        public void AFileOpenForWritingIsLockedInTheCloudUntilClosed()
        {
            svc.Map("W:");
            // an editor that writes the file, opens it again, closes it and ends
            using (var editor = Process.Start("sleep", "2"))
            {
                Driver.WriteNew("W:", "\\report.txt", "draft", editor.Id);
                IntPtr h = Driver.DokanStubCreateFile("W:", "\\report.txt", Driver.GenericWrite, 0x80, 1, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                Assert.Equal(0, status);
                Assert.True(WaitFor(() => CloudLocked("\\report.txt"), 8000), "no cloud lock while open");
                Driver.DokanStubCloseHandle(h);
                editor.WaitForExit();
            }
            Assert.True(WaitFor(() => !CloudLocked("\\report.txt"), 15000), "cloud lock kept after the editor ended");
            svc.Execute("DRIVEMGR_UMAP", new { driveLetter = "W:", customerID = svc.CustomerID.ToString() });
        }

        [Fact]
        public void WithAutoLockOffAFileClosedByARunningEditorIsNotLockedAgain()
        {
            // no auto-lock setting: the open handle is locked, the editor's whole run is not
            Assert.True(svc.WebDAV("PUT", "/idea.txt", "i").IsSuccessStatusCode);
            svc.Map("J:");
            using (var editor = Process.Start("sleep", "30"))
            {
                try
                {
                    IntPtr h = Driver.DokanStubCreateFile("J:", "\\idea.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\idea.txt"), 8000), "no cloud lock while open");
                    // The 1.5 s pause lets the open's delayed cloud lock be taken before the
                    // close. The 12 s after the close is the time within which the lock must be
                    // gone, while the editor still runs.
                    Thread.Sleep(1500);
                    Driver.DokanStubCloseHandle(h);
                    Thread.Sleep(12000);
                    Assert.False(CloudLocked("\\idea.txt"), "cloud lock kept for the running editor");
                }
                finally
                {
                    // The editor would run 30 s, so it is killed in finally whether or not the
                    // assertions passed.
                    editor.Kill();
                }
            }
            svc.Unmap("J:");
        }

        [Fact]
        public void ACloudLockHeldByTwoProcessesIsReleasedWhenBothClose()
        {
            svc.Map("S:");
            using (var first = Process.Start("sleep", "30"))
            using (var second = Process.Start("sleep", "30"))
            {
                try
                {
                    // The file is created under first's id; a, opened for write by first, is the
                    // handle that must bring the cloud lock.
                    Driver.WriteNew("S:", "\\shared.txt", "s", first.Id);
                    IntPtr a = Driver.DokanStubCreateFile("S:", "\\shared.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)first.Id, out int status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\shared.txt"), 8000), "no cloud lock while open");
                    // the second process joins the lock; the first closes while it still holds the file
                    IntPtr b = Driver.DokanStubCreateFile("S:", "\\shared.txt", Driver.GenericRead, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)second.Id, out status);
                    Assert.Equal(0, status);
                    Thread.Sleep(1000);
                    Driver.DokanStubCloseHandle(a);
                    // The 4 s after a closes must not release the lock, since second's handle b is
                    // still open. Closing b must then release it within 10 s.
                    Thread.Sleep(4000);
                    Assert.True(CloudLocked("\\shared.txt"));
                    Driver.DokanStubCloseHandle(b);
                    Assert.True(WaitFor(() => !CloudLocked("\\shared.txt"), 10000), "cloud lock kept after both closed");
                }
                finally
                {
                    first.Kill();
                    second.Kill();
                }
            }
            svc.Unmap("S:");
        }

        [Fact]
        public void ACloudLockHeldByTwoProcessesThatCloseTogetherIsReleased()
        {
            Assert.True(svc.WebDAV("PUT", "/both.txt", "b").IsSuccessStatusCode);
            svc.Map("H:");
            using (var first = Process.Start("sleep", "30"))
            using (var second = Process.Start("sleep", "30"))
            {
                try
                {
                    // Both processes open for write with share mode 3, so neither open blocks the
                    // other.
                    IntPtr a = Driver.DokanStubCreateFile("H:", "\\both.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)first.Id, out int status);
                    Assert.Equal(0, status);
                    IntPtr b = Driver.DokanStubCreateFile("H:", "\\both.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)second.Id, out status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\both.txt"), 8000), "no cloud lock while open");
                    Thread.Sleep(1500);
                    // both close within the unlock delay; the second opens the file again for a moment, as a save does
                    Driver.DokanStubCloseHandle(a);
                    Driver.DokanStubCloseHandle(b);
                    // The reopen by second right after both closes is a save-like short open. The
                    // lock must still go within 12 s of its final close.
                    b = Driver.DokanStubCreateFile("H:", "\\both.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)second.Id, out status);
                    Assert.Equal(0, status);
                    Thread.Sleep(1500);
                    Driver.DokanStubCloseHandle(b);
                    Assert.True(WaitFor(() => !CloudLocked("\\both.txt"), 12000), "cloud lock kept after both closed");
                }
                finally
                {
                    first.Kill();
                    second.Kill();
                }
            }
            svc.Unmap("H:");
        }

        [Fact]
        public void ACloudLockIsReleasedWhenAProcessClosesTwoHandlesBeforeAnotherClosesItsOwn()
        {
            Assert.True(svc.WebDAV("PUT", "/twice.txt", "t").IsSuccessStatusCode);
            svc.Map("G:");
            using (var first = Process.Start("sleep", "30"))
            using (var second = Process.Start("sleep", "30"))
            {
                try
                {
                    // Local helper: one write open of twice.txt for the given process id,
                    // asserting success.
                    IntPtr OpenBy(Process process)
                    {
                        IntPtr h = Driver.DokanStubCreateFile("G:", "\\twice.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)process.Id, out int status);
                        Assert.Equal(0, status);
                        return h;
                    }
                    // first holds two handles, a and a2, and second holds one. The lock must
                    // survive the close of both of first's handles while b is open, and go once b
                    // closes.
                    IntPtr a = OpenBy(first), a2 = OpenBy(first), b = OpenBy(second);
                    Assert.True(WaitFor(() => CloudLocked("\\twice.txt"), 8000), "no cloud lock while open");
                    Thread.Sleep(1500);
                    // the first process closes both its handles while the second still holds the file
                    Driver.DokanStubCloseHandle(a2);
                    Driver.DokanStubCloseHandle(a);
                    Thread.Sleep(5000);
                    Assert.True(CloudLocked("\\twice.txt"));
                    Driver.DokanStubCloseHandle(b);
                    Assert.True(WaitFor(() => !CloudLocked("\\twice.txt"), 12000), "cloud lock kept after all closed");
                }
                finally
                {
                    first.Kill();
                    second.Kill();
                }
            }
            svc.Unmap("G:");
        }

        [Fact]
        public void ALockedFileDeletedInTheCloudLeavesNoLocalLockRowAfterClose()
        {
            svc.Map("Q:");
            using (var editor = Process.Start("sleep", "30"))
            {
                try
                {
                    Driver.WriteNew("Q:", "\\gone.txt", "g", editor.Id);
                    IntPtr h = Driver.DokanStubCreateFile("Q:", "\\gone.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\gone.txt"), 8000), "no cloud lock while open");
                    // Polls the service's local lock table until a row for the path and customer
                    // exists; GetLockListWithPath gives null when there is none.
                    Assert.True(WaitFor(() => WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetLockListWithPath("\\gone.txt", svc.CustomerID) != null, 8000), "no local lock row while open");
                    lock (svc.Cloud.Store)
                    {
                        // The cloud copy is removed straight from the store, under its lock, while
                        // the drive handle is still open.
                        svc.Cloud.Store.Delete(svc.Cloud.Store.Get(svc.CustomerID, "\\gone.txt"));
                    }
                    // the unlock finds no such path (31): the local lock row goes all the same
                    Driver.DokanStubCloseHandle(h);
                    Assert.True(WaitFor(() => WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetLockListWithPath("\\gone.txt", svc.CustomerID) == null, 10000), "local lock row kept");
                }
                finally
                {
                    editor.Kill();
                }
            }
            svc.Unmap("Q:");
        }

        [Fact]
        public void AConsoleMountAfterALogonServesTheLoggedOnUsersCloud()
        {
            long cole;
            lock (svc.Cloud.Store)
            {
                // cole is added under the store lock, and his id is kept to check which cloud the
                // console-mounted drive writes to.
                cole = svc.Cloud.Store.AddUser("cole", "pw3", "cole@example.org").Id;
            }
            // two Windows users of WebDAV: 4000 is ann, 5000 is cole
            Directory.CreateDirectory(svc.CacheRoot);
            // Each settings file holds a user name and password under a numeric prefix. The WebDAV
            // requests below put 4000 or 5000 in the second part of their 127.x.0.1 host.
            string settingsAnn = Path.Combine(svc.CacheRoot, "4000Settings.bin"), settingsCole = Path.Combine(svc.CacheRoot, "5000Settings.bin");
            File.WriteAllText(settingsAnn, "Username=ann\nPassword=pw1\n");
            File.WriteAllText(settingsCole, "Username=cole\nPassword=pw3\n");
            // Program.Main installs its own drive mapper, so the fixture's is saved first. After
            // waiting for the switch, the test puts it back so that the fixture's mapper stays
            // installed for the tests that follow.
            IDriveMapper mapper = EXECUTE.DriveMapper;
            int port = ServiceFixture.FreePort();
            using (var input = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var console = new StreamWriter(input) { AutoFlush = true })
            {
                // the program in this process (the Dokan stand-in's drives are this process's), its console fed by the test
                Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
                // Main runs on a background thread with its own port, so the thread cannot keep
                // the test process alive.
                new Thread(() => Program.Main(new[] { "--port", port.ToString() })) { IsBackground = true }.Start();
                Assert.True(WaitFor(() => EXECUTE.DriveMapper != mapper, 10000));
                EXECUTE.DriveMapper = mapper;
                try
                {
                    // A PROPFIND from host 127.4000.0.1 on Main's port must answer 207 before the
                    // first console mount.
                    Assert.Equal(207, (int)svc.WebDAV("PROPFIND", "/", null, "127.4000.0.1:" + port).StatusCode);
                    console.WriteLine("mount P:");
                    Assert.True(WaitFor(() => Mounted("P:"), 10000));
                    // cole logs on; the drive mounted again serves cole's cloud
                    Assert.Equal(207, (int)svc.WebDAV("PROPFIND", "/", null, "127.5000.0.1:" + port).StatusCode);
                    console.WriteLine("unmount P:");
                    Assert.True(WaitFor(() => !Mounted("P:"), 10000));
                    console.WriteLine("mount P:");
                    Assert.True(WaitFor(() => Mounted("P:"), 10000));
                    // The file written through P: must show up in cole's cloud, looked up in the
                    // store by cole's id.
                    Driver.WriteNew("P:", "\\console.txt", "of cole");
                    lock (svc.Cloud.Store)
                    {
                        Assert.NotNull(svc.Cloud.Store.Get(cole, "\\console.txt"));
                    }
                }
                finally
                {
                    // Unmounts P:, removes both settings files and logs ann on again, so that the
                    // fixture's session is ann's for the tests that follow.
                    console.WriteLine("unmount P:");
                    File.Delete(settingsAnn);
                    File.Delete(settingsCole);
                    ServiceFixture.LogOn();
                }
            }
        }

        private static bool Mounted(string mountPoint)
        {
            // A mounted drive answers an open of its root folder; any failed open counts as not
            // mounted, and its status is ignored.
            IntPtr h = Driver.Open(mountPoint, "\\", Driver.GenericRead, Driver.FileOpen, Driver.DirectoryFile, out _);
            if (h == IntPtr.Zero)
            {
                return false;
            }
            Driver.DokanStubCloseHandle(h);
            return true;
        }

        private bool CloudLocked(string path)
        {
            lock (svc.Cloud.Store)
            {
                // Matches any lock on the path, whoever owns or holds it, ignoring case; the store
                // is read under its lock, as every test does when touching it.
                return svc.Cloud.Store.Data.Locks.Exists(l => string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Polls every 100 ms. The condition is tried before the clock is read, so the method
        /// returns true at once when it already holds, and false only after a failed try past
        /// timeoutMs; 8000 ms gives about 80 tries.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void MappingABadDriveLetterAnswersDriveLetterError()
        {
            // 1: is not a drive letter; the failure comes back with Result false and
            // MountResult.DriveLetterError in the JSON status field.
            var mapped = svc.Execute("DRIVEMGR_MAPD", new { driveLetter = "1:", driveName = "Bad", cloudPath = "\\", customerID = svc.CustomerID.ToString() });
            Assert.False((bool)mapped["Result"]);
            Assert.Equal((int)MountResult.DriveLetterError, (int)mapped["status"]);
        }

        [Fact]
        public void EnsureDokanInstallsAndStartsTheDriver()
        {
            // After the ensure command, dokan2.sys must be in the new windir's drivers folder and
            // sc query must report the driver RUNNING.
            string windir = svc.NewWindowsFolder();
            var ensured = svc.Execute("DRIVEMGR_ENSURE_DOKAN2", new { });
            Assert.True((bool)ensured["Result"], (string)ensured["Description"]);
            Assert.True(File.Exists(Path.Combine(windir, "System32", "drivers", "dokan2.sys")));
            Assert.Contains("RUNNING", Sc("query dokan2"));
        }

        [Fact]
        public void RepairRestartsAStoppedDriver()
        {
            svc.NewWindowsFolder();
            Assert.True((bool)svc.Execute("DRIVEMGR_ENSURE_DOKAN2", new { })["Result"]);
            // The driver is stopped through sc before the repair command, which must report
            // DokanRepairResult.Success in status and leave the driver RUNNING.
            Sc("stop dokan2");
            var repaired = svc.Execute("DRIVEMGR_REPAIR_DRIVE_COMPOMENT", new { customerID = svc.CustomerID.ToString() });
            Assert.True((bool)repaired["Result"], (string)repaired["Description"]);
            Assert.Equal((int)DokanRepairResult.Success, (int)repaired["status"]);
            Assert.Contains("RUNNING", Sc("query dokan2"));
        }

        [Fact]
        public void ACorruptDriveRecordIsReadFromItsBackup()
        {
            // A new folder for each run keeps record files left by other runs out of the read.
            string folder = Path.Combine(svc.CacheRoot, "Records" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string record = Path.Combine(folder, svc.CustomerID + "DriveRecord.xml");
            // The main record is cut off inside an element, so it is not well-formed XML. The .bak
            // file beside it holds a complete record for M:, and ReadXML must return exactly that
            // one drive.
            File.WriteAllText(record, "<Drives><Drive><DriveLetter>M:");
            File.WriteAllText(record + ".bak", "<Drives><Drive><DriveLetter>M:</DriveLetter><DriveName>Cloud</DriveName><CloudPath>\\</CloudPath></Drive></Drives>");
            var drives = new DokanManager(svc.CustomerID).ReadXML(record);
            Assert.Equal("M:", Assert.Single(drives).driveLetter);
        }

        private static string Sc(string arguments)
        {
            // Runs the sc.exe from the program folder; its output is read to the end before
            // WaitForExit, so a full output pipe cannot stall the child.
            using (var sc = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sc.exe"), arguments) { RedirectStandardOutput = true }))
            {
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void APagingWritePastTheEndDoesNotGrowTheFile()
        {
            Directory.CreateDirectory(svc.CacheRoot);
            string local = Path.Combine(svc.CacheRoot, "paging.bin");
            // A 10-byte file, reached through an ObjItem that holds its path, open mode, access
            // and share.
            File.WriteAllBytes(local, new byte[10]);
            var item = new ObjItem { ObjPath = "\\paging.bin", ObjName = "paging.bin", LocalPath = local, FileMode = FileMode.Open, FileAccess = FileAccess.ReadWrite, FileShare = FileShare.ReadWrite };
            IntPtr buffer = Marshal.AllocHGlobal(5);
            try
            {
                // Writing 5 bytes at offset 20, past the 10-byte end, with the last argument true
                // must return 0, write nothing and leave the length at 10. The buffer's contents
                // are never set, since none of it is expected to be written.
                Assert.Equal(0, new WindowsLocalStorageProvider().WriteFast(item, buffer, 5, 20, out int written, true));
                Assert.Equal(0, written);
                Assert.Equal(10, item.FileStream.Length);
            }
            finally
            {
                // FileStream is disposed with ?. in case it was never opened; the unmanaged buffer
                // is freed in every case.
                item.FileStream?.Dispose();
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void RenamingAMappedDriveChangesItsLabel()
        {
            svc.Map("U:");
            // DRIVEMGR_UPDA renames the mapped drive; the new name must be the volume label that
            // GetVolumeInformation returns for the drive's root.
            var renamed = svc.Execute("DRIVEMGR_UPDA", new { driveLetter = "U:", driveName = "Work", customerID = svc.CustomerID.ToString() });
            Assert.True((bool)renamed["Result"], (string)renamed["Description"]);
            IntPtr h = Driver.Open("U:", "\\", Driver.GenericRead, Driver.FileOpen, Driver.DirectoryFile, out int status);
            Assert.Equal(0, status);
            char[] label = new char[32], fsName = new char[16];
            Assert.Equal(0, Driver.DokanStubGetVolumeInformation(h, label, (uint)label.Length, fsName, (uint)fsName.Length));
            Driver.DokanStubCloseHandle(h);
            // The label buffer holds 32 chars, and the NULs after the name are trimmed before the
            // compare.
            Assert.Equal("Work", new string(label).TrimEnd('\0'));
            svc.Unmap("U:");
        }

        [Fact]
        public void ADriveMappedToASubFolderWorksInsideIt()
        {
            // the folder made through WebDAV, a file in it by another client
            Assert.Equal(201, (int)svc.WebDAV("MKCOL", "/Docs").StatusCode);
            lock (svc.Cloud.Store)
            {
                // web.txt is written straight into the store, as another client would write it, so
                // the drive can only learn of it from the server's listing.
                svc.Cloud.Store.PutFile(svc.CustomerID, "\\Docs\\web.txt", Encoding.UTF8.GetBytes("from the web"), svc.CustomerID, DateTime.UtcNow, DateTime.UtcNow);
            }
            // Mapping V: to \Docs\ makes drive paths relative to that folder, so \a.txt on V: is
            // \Docs\a.txt in the cloud.
            svc.Map("V:", "\\Docs\\");
            // the server's files are listed at once and again from the fresh listing
            Assert.Contains("web.txt", Driver.List("V:", "\\"));
            Assert.Contains("web.txt", Driver.List("V:", "\\"));
            Driver.WriteNew("V:", "\\a.txt", "in docs");
            // FileCreate together with DirectoryFile creates the folder Sub on the drive.
            IntPtr h = Driver.Open("V:", "\\Sub", Driver.GenericRead, Driver.FileCreate, Driver.DirectoryFile, out int status);
            Assert.Equal(0, status);
            Driver.DokanStubCloseHandle(h);
            h = Driver.Open("V:", "\\a.txt", Driver.Delete, Driver.FileOpen, Driver.NonDirectoryFile, out status);
            Assert.Equal(0, status);
            Assert.Equal(0, Driver.DokanStubMoveFile(h, "\\Sub\\b.txt", 0));
            Driver.DokanStubCloseHandle(h);
            Assert.Equal(new[] { "b.txt" }, Driver.List("V:", "\\Sub"));
            lock (svc.Cloud.Store)
            {
                Assert.NotNull(svc.Cloud.Store.Get(svc.CustomerID, "\\Docs\\Sub\\b.txt"));
                Assert.Null(svc.Cloud.Store.Get(svc.CustomerID, "\\Docs\\a.txt"));
            }
            svc.Unmap("V:");
        }

        [Fact]
        public void AFileLockedByAnotherUserIsRefusedForWritingAndTheAppIsTold()
        {
            // ann creates plan.txt through WebDAV. A lock owned by ann but held by bob is then
            // added straight to the store.
            Assert.True(svc.WebDAV("PUT", "/plan.txt", "v1").IsSuccessStatusCode);
            lock (svc.Cloud.Store)
            {
                long bob = svc.Cloud.Store.AddUser("bob", "pw2", "bob@example.org").Id;
                svc.Cloud.Store.Data.Locks.Add(new FileLock { OwnerId = svc.CustomerID, LockedById = bob, Path = "\\plan.txt", Type = "W", Scope = "E", Token = "t", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) });
            }
            // the desktop app: its user's settings file names the session, then it connects with NOTIFY
            Directory.CreateDirectory(svc.CacheRoot);
            // The empty settings file is named by WinSSID, the same value the fixture sends on
            // EXECUTE.
            File.WriteAllText(Path.Combine(svc.CacheRoot, ServiceFixture.WinSSID + "Settings.bin"), "");
            string notice = null;
            // ??= keeps the first Lock message. While notice is null, a Lock item sets it to its
            // Message, and any other item sets null, which leaves it unset.
            var app = new NotifyClient { NewTransferItemHandler = item => notice ??= item.Action == TransferAction.Lock ? item.Message : null };
            app.ConnectToProxy("127.0.0.1", svc.Port);
            svc.Map("T:");
            using (var editor = Process.Start("sleep", "5"))
            {
                // The open waits up to 5 s for the app's connection.
                Assert.True(WaitFor(app.isConnected, 5000));
                // The write open itself succeeds. The write on it is refused with a nonzero
                // status, and any further write open fails with a sharing violation.
                IntPtr h = Driver.DokanStubCreateFile("T:", "\\plan.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                Assert.Equal(0, status);
                Assert.True(WaitFor(() => notice != null, 8000), "no lock-by-other notice");
                Assert.Contains("locked by bob", notice);
                Assert.NotEqual(0, Driver.DokanStubWriteFile(h, new byte[] { 1 }, 1, 0, out _));
                Assert.Equal(IntPtr.Zero, Driver.DokanStubCreateFile("T:", "\\plan.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out status));
                Assert.Equal(unchecked((int)0xC0000043), status); // STATUS_SHARING_VIOLATION
                Driver.DokanStubCloseHandle(h);
            }
            app.Close();
            svc.Unmap("T:");
        }

        [Fact]
        public void ARefusedWriteIsNotUploadedOnClose()
        {
            Assert.True(svc.WebDAV("PUT", "/terms.txt", "v1").IsSuccessStatusCode);
            lock (svc.Cloud.Store)
            {
                long cleo = svc.Cloud.Store.AddUser("cleo", "pw3", "cleo@example.org").Id;
                svc.Cloud.Store.Data.Locks.Add(new FileLock { OwnerId = svc.CustomerID, LockedById = cleo, Path = "\\terms.txt", Type = "W", Scope = "E", Token = "t", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) });
            }
            svc.Map("N:");
            // The cloud server's request log is captured only for the duration of the close, then
            // switched off again.
            var requests = new StringWriter();
            using (var editor = Process.Start("sleep", "5"))
            {
                IntPtr h = Driver.DokanStubCreateFile("N:", "\\terms.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                Assert.Equal(0, status);
                Assert.True(WaitFor(() => WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetLockListWithPath("\\terms.txt", svc.CustomerID) != null, 8000), "no lock row");
                Assert.NotEqual(0, Driver.DokanStubWriteFile(h, new byte[] { 1 }, 1, 0, out _));
                svc.Cloud.Log = TextWriter.Synchronized(requests);
                Driver.DokanStubCloseHandle(h);
                svc.Cloud.Log = null;
            }
            // No logged request may contain Upload.aspx, so the refused write sends nothing of
            // that kind on close.
            Assert.DoesNotContain("Upload.aspx", requests.ToString());
            svc.Unmap("N:");
        }

        [Fact]
        public void ALockByOtherThatBecameTheUsersOwnNoLongerRefusesHim()
        {
            Assert.True(svc.WebDAV("PUT", "/budget.txt", "v1").IsSuccessStatusCode);
            // held is kept so that the test can change LockedById later; it is first set to dave's
            // id under the store lock.
            var held = new FileLock { OwnerId = svc.CustomerID, Path = "\\budget.txt", Type = "W", Scope = "E", Token = "t", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) };
            lock (svc.Cloud.Store)
            {
                held.LockedById = svc.Cloud.Store.AddUser("dave", "pw4", "dave@example.org").Id;
                svc.Cloud.Store.Data.Locks.Add(held);
            }
            svc.Map("M:");
            using (var editor = Process.Start("sleep", "60"))
            {
                try
                {
                    // Opens for write and closes at once, returning only the NTSTATUS, so it can
                    // be polled by WaitFor.
                    int OpenForWriting()
                    {
                        IntPtr w = Driver.DokanStubCreateFile("M:", "\\budget.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                        if (w != IntPtr.Zero)
                        {
                            Driver.DokanStubCloseHandle(w);
                        }
                        return status;
                    }
                    IntPtr h = Driver.DokanStubCreateFile("M:", "\\budget.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int first);
                    Assert.Equal(0, first);
                    // While dave holds the lock, repeated write opens must soon be refused with
                    // STATUS_SHARING_VIOLATION, although the first open h was allowed.
                    Assert.True(WaitFor(() => OpenForWriting() == unchecked((int)0xC0000043), 10000), "not refused while dave holds the lock");
                    // dave unlocks and the file is locked again for ann, in the cloud and in the lock table
                    lock (svc.Cloud.Store)
                    {
                        held.LockedById = svc.CustomerID;
                    }
                    // The service's local lock table is changed by hand to match: the old row is
                    // deleted and a row naming ann as owner and holder is inserted, expiring in an
                    // hour.
                    WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeletePath("\\budget.txt", svc.CustomerID);
                    WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.Insert(new WebDAV.SQLiteClient.LockFileInfo { CusID = svc.CustomerID, ServerPath = "\\budget.txt", LockOwner = "ann", LockBy = "ann", LockTime = DateTime.Now, ExpirationTime = DateTime.Now.AddHours(1), LockType = 1, ParentPath = "\\" });
                    // Write opens are retried for up to 40 s until one succeeds.
                    Assert.True(WaitFor(() => OpenForWriting() == 0, 40000), "still refused after the lock became ann's");
                    Driver.DokanStubCloseHandle(h);
                }
                finally
                {
                    editor.Kill();
                }
            }
            svc.Unmap("M:");
        }

        [Fact]
        public void ARenamedFileIsUnlockedUnderItsNewNameWhenItsEditorEnds()
        {
            svc.Map("L:");
            IntPtr h;
            using (var editor = Process.Start("sleep", "12"))
            {
                Driver.WriteNew("L:", "\\draft2.txt", "d", editor.Id);
                // Share mode 7 shares read, write and delete, and Delete access lets this handle
                // rename the file later.
                h = Driver.DokanStubCreateFile("L:", "\\draft2.txt", Driver.GenericWrite | Driver.Delete, 0x80, 7, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                Assert.Equal(0, status);
                Assert.True(WaitFor(() => CloudLocked("\\draft2.txt"), 8000), "no cloud lock while open");
                // After 6 s of the 12 s editor run the open file is renamed, and the cloud lock
                // must already be under the new name.
                Thread.Sleep(6000);
                Assert.Equal(0, Driver.DokanStubMoveFile(h, "\\final2.txt", 0));
                Assert.True(CloudLocked("\\final2.txt"));
                editor.WaitForExit();
            }
            // the editor ended without closing the file: the session's lock engine releases the lock
            Assert.True(WaitFor(() => !CloudLocked("\\final2.txt"), 15000), "cloud lock kept under the new name");
            // The handle is closed only after the check, since the case is an editor that ended
            // with the file still open.
            Driver.DokanStubCloseHandle(h);
            svc.Unmap("L:");
        }

        [Fact]
        public void ANewFileAtTheOldNameOfAMovedOpenFileIsLockedWhileOpenAndUnlockedOnClose()
        {
            svc.Map("K:");
            using (var first = Process.Start("sleep", "30"))
            using (var second = Process.Start("sleep", "30"))
            {
                try
                {
                    Driver.WriteNew("K:", "\\outline.txt", "p", first.Id);
                    // moved is opened by first with Delete access and share mode 7, so it can be
                    // renamed while staying open.
                    IntPtr moved = Driver.DokanStubCreateFile("K:", "\\outline.txt", Driver.GenericWrite | Driver.Delete, 0x80, 7, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)first.Id, out int status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\outline.txt"), 8000), "no cloud lock while open");
                    Assert.Equal(0, Driver.DokanStubMoveFile(moved, "\\outline-final.txt", 0));

                    // second creates a new file at the old name and opens it for write; that file
                    // must get its own cloud lock.
                    Driver.WriteNew("K:", "\\outline.txt", "new", second.Id);
                    IntPtr created = Driver.DokanStubCreateFile("K:", "\\outline.txt", Driver.GenericWrite, 0x80, 3, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)second.Id, out status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\outline.txt"), 8000), "the new file at the old name is not locked while open");
                    // the open's own delayed lock is taken before the close; else the close only cancels it and the older engine's lock stays until its next poll
                    Thread.Sleep(1500);
                    Driver.DokanStubCloseHandle(created);
                    Assert.True(WaitFor(() => !CloudLocked("\\outline.txt"), 10000), "the new file's lock kept after it closed");
                    // Closing the new file must release only its lock. The moved file, still open,
                    // keeps its lock under outline-final.txt.
                    Assert.True(CloudLocked("\\outline-final.txt"));
                    Driver.DokanStubCloseHandle(moved);
                }
                finally
                {
                    first.Kill();
                    second.Kill();
                }
            }
            svc.Unmap("K:");
        }

        [Fact]
        public void LogoffReleasesTheUsersCloudLocks()
        {
            svc.Map("R:");
            using (var editor = Process.Start("sleep", "30"))
            {
                try
                {
                    Driver.WriteNew("R:", "\\memo.txt", "m", editor.Id);
                    // The file is held for write with share mode 1 (read only).
                    IntPtr h = Driver.DokanStubCreateFile("R:", "\\memo.txt", Driver.GenericWrite, 0x80, 1, Driver.FileOpen, Driver.NonDirectoryFile | Driver.SynchronousIo, (uint)editor.Id, out int status);
                    Assert.Equal(0, status);
                    Assert.True(WaitFor(() => CloudLocked("\\memo.txt"), 8000), "no cloud lock while open");

                    // EVT_LOGOFF must report Result true, and the cloud lock must be gone within
                    // 10 s while the handle is still open.
                    Assert.True((bool)svc.Execute("EVT_LOGOFF", new { })["Result"]);
                    Assert.True(WaitFor(() => !CloudLocked("\\memo.txt"), 10000), "cloud lock kept after logoff");
                    Driver.DokanStubCloseHandle(h);
                }
                finally
                {
                    // the user logs on again
                    WaitFor(() => string.IsNullOrEmpty(WellaNoSystem.Instance.SessionID), 10000);
                    // After waiting up to 10 s for SessionID to become empty, ann logs on again,
                    // and LogoffGate.ExitCleanup runs before the editor is killed.
                    ServiceFixture.LogOn();
                    LogoffGate.ExitCleanup();
                    editor.Kill();
                }
            }
            svc.Unmap("R:");
        }
    }
}
