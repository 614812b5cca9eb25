using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CloudStub;
using DokanFS;
using Newtonsoft.Json.Linq;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using WebDAVProxyCore;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Data;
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
        public readonly CloudServer Cloud = new CloudServer();
        public readonly ServiceMgr Service = new ServiceMgr();
        public readonly int Port = FreePort();
        public readonly long CustomerID;
        public readonly string CacheRoot = Path.Combine(Path.GetTempPath(), "svc-tests-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            Cloud.Start(0);
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:" + Cloud.Port;
            TALRORO.Common.Util.WebDAVCacheDir.SetCacheRootPath(CacheRoot);
            CustomerID = Cloud.Store.AddUser("ann", "pw1", "ann@example.org").Id;
            var logon = SvcAPIUtil.RunSync(new APILogon("ann", "pw1", false, "DEV1"));
            Assert.True(logon.Result, logon.Description);
            EXECUTE.DriveMapper = Program.CreateDriveMapper();
            Service.StartService(Port);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public JObject Execute(string method, object body)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("EXECUTE"), $"http://127.0.0.1:{Port}/{method}");
                request.Headers.Add("x-WinSSID", "S-1-5-21-test");
                request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8);
                var response = client.Send(request);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }

        public void Map(string letter)
        {
            var mapped = Execute("DRIVEMGR_MAPD", new { driveLetter = letter, driveName = "Cloud", cloudPath = "\\", customerID = CustomerID.ToString() });
            Assert.True((bool)mapped["Result"], (string)mapped["Description"]);
        }

        public void Dispose()
        {
            Service.StopServie();
            Cloud.Stop();
        }
    }

    /// <summary>The Dokan stand-in's driver side (stubs/Dokan/dokan2.c): application I/O on a mounted drive.</summary>
    internal static class Driver
    {
        public const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x10000;
        public const uint FileOpen = 1, FileCreate = 2, FileOverwriteIf = 5;
        public const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, SynchronousIo = 0x20;

        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DokanStubCreateFile(string mountPoint, string fileName, uint desiredAccess, uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions, uint processId, out int status);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubReadFile(IntPtr h, byte[] buffer, uint length, long offset, out int read);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubWriteFile(IntPtr h, byte[] buffer, uint length, long offset, out int written);

        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern int DokanStubFindFiles(IntPtr h, [Out] char[] names, uint maxChars);

        [DllImport("dokan2.dll", CharSet = CharSet.Unicode)]
        public static extern int DokanStubMoveFile(IntPtr h, string newName, int replace);

        [DllImport("dokan2.dll")]
        public static extern int DokanStubSetDeletePending(IntPtr h);

        [DllImport("dokan2.dll")]
        public static extern void DokanStubCloseHandle(IntPtr h);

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
            return DokanStubCreateFile(mountPoint, name, access, 0x80, 3, disposition, options | SynchronousIo, (uint)Environment.ProcessId, out status);
        }

        public static string[] List(string mountPoint, string folder)
        {
            IntPtr h = Open(mountPoint, folder, GenericRead, FileOpen, DirectoryFile, out int status);
            Assert.Equal(0, status);
            var names = new char[4096];
            Assert.Equal(0, DokanStubFindFiles(h, names, (uint)names.Length));
            DokanStubCloseHandle(h);
            return new string(names).TrimEnd('\0').Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }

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
                    Assert.Contains("listening on 127.0.0.1:" + port, process.StandardOutput.ReadLine());
                    var options = client.Send(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{port}/"));
                    Assert.Equal(HttpStatusCode.OK, options.StatusCode);
                    Assert.Contains("PROPFIND", options.Content.Headers.Allow);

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
            Assert.Equal(0, Driver.DokanStubReadFile(h, back, (uint)back.Length, 0, out int read));
            Driver.DokanStubCloseHandle(h);
            Assert.Equal("hello drive", Encoding.UTF8.GetString(back, 0, read));

            var unmapped = svc.Execute("DRIVEMGR_UMAP", new { driveLetter = "X:", customerID = svc.CustomerID.ToString() });
            Assert.True((bool)unmapped["Result"]);
            Assert.Equal(IntPtr.Zero, Driver.Open("X:", "\\note.txt", Driver.GenericRead, Driver.FileOpen, 0, out status));
        }

        [Fact]
        public void RenameAndDeleteOnTheDriveReachTheCloud()
        {
            svc.Map("Y:");
            Driver.WriteNew("Y:", "\\draft.txt", "v1");

            IntPtr h = Driver.Open("Y:", "\\draft.txt", Driver.Delete, Driver.FileOpen, Driver.NonDirectoryFile, out int status);
            Assert.Equal(0, status);
            Assert.Equal(0, Driver.DokanStubMoveFile(h, "\\final.txt", 0));
            Driver.DokanStubCloseHandle(h);

            h = Driver.Open("Y:", "\\final.txt", Driver.Delete, Driver.FileOpen, Driver.NonDirectoryFile, out status);
            Assert.Equal(0, status);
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

        private bool CloudLocked(string path)
        {
            lock (svc.Cloud.Store)
            {
                return svc.Cloud.Store.Data.Locks.Exists(l => string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase));
            }
        }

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
            var mapped = svc.Execute("DRIVEMGR_MAPD", new { driveLetter = "1:", driveName = "Bad", cloudPath = "\\", customerID = svc.CustomerID.ToString() });
            Assert.False((bool)mapped["Result"]);
            Assert.Equal((int)MountResult.DriveLetterError, (int)mapped["status"]);
        }
    }
}
