/*
 * Builds one throwaway environment for the shell extension tests and tears it down again. A temp
 * folder becomes both the working folder and the cache root, and it receives a settings ini, a
 * drive record for A: and S:, cache rows, lock rows and a drop-box row. The feature is also turned
 * on in HKCU. A background thread plays the desktop app's end of the named pipe: it queues each
 * line received, and tests pull them with NextCommand. xUnit builds a single instance for the
 * "Shell" collection before its first test and calls Dispose after its last, so tests that change
 * state (SetEnabled, SetLoggedIn) must restore it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Localization;
using Microsoft.Win32;
using SEShared;
using TALRORO;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using Xunit;

namespace ShellExtensions.Tests
{
    /// <summary>
    /// Links the name "Shell" to ShellFixture. Classes marked [Collection("Shell")] share one
    /// fixture and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Shell")]
    public class ShellCollection : ICollectionFixture<ShellFixture>
    {
    }

    /// <summary>
    /// A logged-on user "me" (customer 42) with two mapped drives, A: (own storage) and S: (a folder
    /// shared by "owner"), their items in the metadata cache, lock rows, a drop-box row (A:\Work\Inbox),
    /// and a desktop-app pipe that records what the shell sends. Drive paths are Windows paths ("A:\Work\Free.txt"); on Linux each
    /// is an entry of that name in the working folder (File.Exists, Directory.Exists) and the same path
    /// with slashes (File.GetAttributes, which MONO_IOMAP maps).
    /// </summary>
    public class ShellFixture : IDisposable
    {
        public const long CustomerID = 42;
        public const string Me = "me";
        public const string InboxURL = "http://127.0.0.1:8090/API/file/Upload_dropbox.aspx?dropboxID=5";
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each fixture gets its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ShellExtTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Thread-safe hand-off from the listener thread to NextCommand on the test thread.
        /// </summary>
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();
        private readonly Thread listener;
        /// <summary>
        /// AddItem takes and increments this value, so the first item gets ObjID 1000 and the next
        /// 1001.
        /// </summary>
        private long nextObjID = 1000;

        public ShellFixture()
        {
            Directory.CreateDirectory(Root);
            // On Linux the drive paths are entry names relative to the working folder, so this
            // places every entry inside Root.
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("TALRORO_WINSSID", "tester");
            WebDAVCacheDir.SetCacheRootPath(Path.Combine(Root, "cache"));
            string cache = WebDAVCacheDir.GetCacheRootPath();
            // The ini file name starts with the same "tester" value set just above. A nonzero
            // CustomerID here is the logged-on state that SetLoggedIn toggles.
            File.WriteAllText(Path.Combine(cache, "testerSettings.bin.ini"), "LoginUserName=" + Me + "\r\nCustomerID=" + CustomerID + "\r\nLanguage=en\r\n");
            Directory.CreateDirectory(Path.Combine(cache, "Data"));
            // A: maps to the cloud root and S: to the share of another user, so items on S:
            // convert to server paths under that share.
            File.WriteAllText(Path.Combine(cache, "Data", CustomerID + "DriveRecord.xml"),
                "<Drives><Drive><DriveLetter>A</DriveLetter><DriveName>Cloud</DriveName><CloudPath>\\</CloudPath></Drive>" +
                "<Drive><DriveLetter>S</DriveLetter><DriveName>Shared</DriveName><CloudPath>\\\\owner\\share</CloudPath></Drive></Drives>");
            SetEnabled(true);

            AddFolder(@"A:\Work", 7, 0);
            AddFolder(@"A:\Work\Shared", 7, 77);
            AddFolder(@"S:\Docs", 5, 88);
            AddFolder(@"A:\Work\Inbox", 7, 0);
            // The object is discarded; it is built only for what its constructor does, and this
            // must happen before the drop-box row is inserted.
            new DropBoxContentMenuDB();
            // The positional insert fills the customer, the server path of the Inbox folder and
            // the upload URL, in the table's column order.
            new DBHelper().ExecuteSQLWithParameters("insert into TALRORO_DropBoxes values (@CusID, @Path, @URL)",
                new Dictionary<string, object> { ["@CusID"] = CustomerID, ["@Path"] = ServerPath(@"A:\Work\Inbox"), ["@URL"] = InboxURL });
            foreach (string name in new[] { "Free", "Mine", "Forced", "Other" })
            {
                AddFile(@"A:\Work\" + name + ".txt", 7);
            }
            // Three lock cases: Mine.txt is owned and locked by Me, Forced.txt is owned by Me and
            // locked by another user, and Other.txt is owned and locked by other users.
            Lock(@"A:\Work\Mine.txt", Me, Me);
            Lock(@"A:\Work\Forced.txt", Me, "bob");
            Lock(@"A:\Work\Other.txt", "carol", "bob");

            // Making the thread a background thread lets the test process exit even though Listen
            // loops forever.
            listener = new Thread(Listen) { IsBackground = true };
            listener.Start();
        }

        public static string T(string key, params object[] args)
        {
            // With no arguments the single-argument GetString overload is used; otherwise the
            // format overload is used.
            return args.Length == 0 ? LocalizationService.Instance.GetString(key) : LocalizationService.Instance.GetString(key, args);
        }

        public void SetEnabled(bool enabled)
        {
            // CreateSubKey also opens the key if it already exists. The value is the string "1" or
            // "0", not a DWORD.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ShellFeatureSupportHelper.SettingsKeyPath))
            {
                key.SetValue(ShellFeatureSupportHelper.EnableValueName, enabled ? "1" : "0");
            }
        }

        public void SetLoggedIn(bool loggedIn)
        {
            string ini = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "testerSettings.bin.ini");
            // Rewrites the whole ini file. A CustomerID of 0 is what the logged-out case stores;
            // the other lines match the constructor's.
            System.IO.File.WriteAllText(ini, "LoginUserName=" + Me + "\r\nCustomerID=" + (loggedIn ? CustomerID : 0) + "\r\nLanguage=en\r\n");
        }

        public static string ServerPath(string localPath)
        {
            // Every cache, lock and drop-box row is keyed through this conversion with customer
            // 42, so the rows match what the shell looks up for a local path.
            return UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, CustomerID);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int creat(string path, int mode);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// On Windows mapped equals localPath and one entry is made. On Linux, for
        /// "A:\Work\Free.txt", mapped is "A:/Work/Free.txt", a nested path that gets the content
        /// "x". creat then also makes an empty entry whose name keeps the backslashes. Folders get
        /// both forms through Directory.CreateDirectory.
        /// </summary>
        private static void MakeEntry(string localPath, bool folder)
        {
            string mapped = localPath.Replace('\\', Path.DirectorySeparatorChar);
            if (folder)
            {
                Directory.CreateDirectory(localPath);
                Directory.CreateDirectory(mapped);
                return;
            }
            System.IO.File.WriteAllText(mapped, "x");
            if (mapped != localPath)
            {
                // Convert.ToInt32("644", 8) is 420, the octal mode rw-r--r--. The descriptor creat
                // returns is closed at once because only the entry itself is needed.
                close(creat(localPath, Convert.ToInt32("644", 8)));
            }
        }

        private void AddFolder(string localPath, double permission, long shareID)
        {
            MakeEntry(localPath, true);
            AddItem(localPath, 0, permission, shareID);
        }

        private void AddFile(string localPath, double permission)
        {
            MakeEntry(localPath, false);
            AddItem(localPath, 1, permission, 0);
        }

        /// <summary>
        /// ObjName is the text after the last backslash of the server path, so a path ending
        /// "\Work\Free.txt" gives "Free.txt". The assertion holds only if AddDBObjItem runs its
        /// callback before returning; otherwise added stays false and the assertion fails.
        /// </summary>
        private void AddItem(string localPath, int objType, double permission, long shareID)
        {
            string serverPath = ServerPath(localPath);
            ObjItemBase item = new ObjItemBase
            {
                ObjID = nextObjID++,
                ObjName = serverPath.Substring(serverPath.LastIndexOf('\\') + 1),
                ObjPath = serverPath,
                ObjType = objType,
                Permission = permission,
                ShareID = shareID,
                Uid = CustomerID,
            };
            bool added = false;
            new DBObjItem(CustomerID).AddDBObjItem(item, r => added = r.Result);
            Assert.True(added, "cache row for " + localPath);
        }

        private void Lock(string localPath, string owner, string lockBy)
        {
            // Each call opens the lock database, ensures the table exists, inserts one row and
            // closes it again.
            LockCloudFileDB db = new LockCloudFileDB();
            db.OpenDB();
            db.CreateTable();
            // The lock expires an hour after insertion, so it stays in force for the whole run.
            db.Insert(new LockFileInfo
            {
                ServerPath = ServerPath(localPath),
                LockOwner = owner,
                LockBy = lockBy,
                LockTime = DateTime.Now,
                ExpirationTime = DateTime.Now.AddHours(1),
                CusID = CustomerID,
                LockType = 1,
            });
            db.CloseDB();
        }

        // The desktop app's end of ShellCommandSender.
        private void Listen()
        {
            // Each pass accepts one client on a fresh server instance, reads a single UTF-8 line
            // and disposes the pipe, so every command arrives on its own connection. A client that
            // closes without sending a line yields null, which is not queued.
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("ShellExtensionMenu", PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    string line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                    if (line != null)
                    {
                        received.Add(line);
                    }
                }
            }
        }

        public string NextCommand()
        {
            string line;
            // Waits up to 5000 ms, then returns null, which lets a test assert that no command was
            // sent.
            return received.TryTake(out line, 5000) ? line : null;
        }

        public void Dispose()
        {
            // The working folder is moved out of Root first, because Root cannot be deleted while
            // it is still the current directory on Windows.
            Environment.CurrentDirectory = Path.GetTempPath();
            if (Path.DirectorySeparatorChar == '\\')
            {
                Directory.Delete(Root, true);
            }
            else
            {
                // Not Directory.Delete: MONO_IOMAP would map the backslashes of the entry names.
                Process.Start("rm", "-rf \"" + Root + "\"").WaitForExit();
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ShellFeatureSupportHelper.SettingsKeyPath, true))
            {
                // The key may be missing, so the null-conditional call and the false argument let
                // this step pass silently when there is nothing to delete.
                key?.DeleteValue(ShellFeatureSupportHelper.EnableValueName, false);
            }
        }
    }
}
