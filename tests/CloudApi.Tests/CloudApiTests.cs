/*
 * Runs each job of the API library against a CloudServer made for that test. xUnit builds a new
 * CloudApiTests for every [Fact], so the constructor starts a server, points
 * WellaNoSystem.Instance at its port, clears the session and seeds ann and bob, and Dispose stops
 * that server. Most calls report through a callback: Wait blocks on it for up to 20 seconds, and
 * Run does the same for call objects that carry an ActionCallback. Logon leaves its session in
 * WellaNoSystem.Instance, and the tests rely on later calls acting as that user until the next
 * Logon. Tests that seed or read the store directly hold lock (server.Store), as the constructor
 * does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CloudStub;
using TALRORO.APILibrary;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using Xunit;

// The calls share WellaNoSystem (base URL, session): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudApi.Tests
{
    /// <summary>
    /// Each job of the cloud API library, called as the program calls it, against the cloud server
    /// stand-in started in-process on 127.0.0.1 with two users, ann and bob.
    /// </summary>
    public class CloudApiTests : IDisposable
    {
        /// <summary>
        /// Built anew with each test instance, so every test gets its own server and store.
        /// </summary>
        private readonly CloudServer server = new CloudServer(dataDir: null);
        private readonly APIUtil api = APIUtil.Instance;

        public CloudApiTests()
        {
            // Starting with 0 and reading Port afterwards keeps the base URL on whatever port this
            // server got.
            server.Start(0);
            WellaNoSystem.Instance.UrlBase = "http://127.0.0.1:" + server.Port;
            // WellaNoSystem.Instance outlives the test, so the session from the previous test's
            // server is cleared; calls made before any Logon, as in SettingsVersionUpdateAndKeys,
            // would otherwise send it.
            WellaNoSystem.Instance.SessionID = null;
            // The server is already running here, so the users are added under the store's lock,
            // the same lock the tests take when they seed or read the store.
            lock (server.Store)
            {
                server.Store.AddUser("ann", "pw1", "ann@example.com");
                server.Store.AddUser("bob", "pw2", "bob@example.com");
            }
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// The callback keeps the result and sets done, then the thread blocks for up to 20000 ms;
        /// a callback that runs inside start itself sets done first, and Wait returns at once. A
        /// timeout fails the test with "no callback" instead of returning null.
        /// </summary>
        private static FuncResult<T> Wait<T>(Action<Action<FuncResult<T>>> start)
        {
            FuncResult<T> result = null;
            var done = new ManualResetEventSlim();
            start(r => { result = r; done.Set(); });
            Assert.True(done.Wait(20000), "no callback");
            return result;
        }

        /// <summary>
        /// ActionCallback is set before SendRequestToServer, so a result that comes back quickly
        /// still finds the callback.
        /// </summary>
        private static FuncResult<T> Run<T>(APIBase<T> call)
        {
            return Wait<T>(cb => { call.ActionCallback = cb; call.SendRequestToServer(); });
        }

        /// <summary>
        /// Fails the test on a refused logon, showing Description, and returns the session ID the
        /// logon left in WellaNoSystem.Instance.
        /// </summary>
        private string Logon(string user, string password)
        {
            var r = Wait<bool>(cb => api.APILogon(user, password, false, cb));
            Assert.True(r.Result, r.Description);
            return WellaNoSystem.Instance.SessionID;
        }

        /// <summary>
        /// FilePath is only the name: the data comes from the MemoryStream, and Filesize matches
        /// its length.
        /// </summary>
        private static UploadFileInfo FileOf(string name, byte[] data)
        {
            return new UploadFileInfo
            {
                FileName = name, FilePath = name, FileStreamReader = new MemoryStream(data), Filesize = data.Length,
                CreateTime = DateTime.UtcNow, ModifyTime = DateTime.UtcNow
            };
        }

        private static FuncResult<long> Upload(string folder, string name, byte[] data)
        {
            return Run(new APIUploadPartOfFile(folder, new List<UploadFileInfo> { FileOf(name, data) }, null, false, CancellationToken.None));
        }

        /// <summary>
        /// The bytes are read only after the callback has reported success, so a failed download
        /// fails here rather than giving an empty array to compare.
        /// </summary>
        private byte[] Download(string path)
        {
            var ms = new MemoryStream();
            var r = Wait<ObjItemBase>(cb => api.APIDownloadFile("", new ObjItem { ObjPath = path }, ms, "", null, cb));
            Assert.True(r.Result, r.Description);
            return ms.ToArray();
        }

        private List<ObjItemBase> List(string path)
        {
            var r = Wait<List<ObjItemBase>>(cb => api.APIGetFileFolderList(path, true, cb));
            Assert.True(r.Result, r.Description);
            return r.ObjValue;
        }

        /// <summary>
        /// Random is seeded with n, so the same n always gives the same bytes: Bytes(10) built
        /// again later equals the upload, which lets tests check downloads without keeping the
        /// array.
        /// </summary>
        private static byte[] Bytes(int n)
        {
            var b = new byte[n];
            new Random(n).NextBytes(b);
            return b;
        }

        [Fact]
        public void LogonChecksThePasswordAndLogoffEndsTheSession()
        {
            // A wrong password must give Result false and status 1.
            var wrong = Wait<bool>(cb => api.APILogon("ann", "nope", false, cb));
            Assert.False(wrong.Result);
            Assert.Equal(1, wrong.status);

            string ses = Logon("ann", "pw1");
            Assert.False(string.IsNullOrEmpty(ses));
            // Verify gives the account behind a session, and null once LogOff has ended it.
            Assert.Equal("ann", new APIVerifySessionID(ses).Verify().Username);
            Assert.True(api.SyncAPIGetCustomerInfo());
            Assert.Equal("ann@example.com", WellaNoSystem.Instance.Customer.EmailAddress);

            Assert.True(Wait<bool>(cb => api.APILogOff(cb)).Result);
            Assert.Null(new APIVerifySessionID(ses).Verify());
            Assert.False(api.SyncAPIGetCustomerInfo());
        }

        [Fact]
        public void SignupMakesAUserWhoCanLogOn()
        {
            string[] key = APISignup.GenerateSignupUniqueIDandSecureKey();
            var r = Wait<bool>(cb => api.APISignUpNewUser("carl", "pw3", "carl@example.com", key[1], key[0], cb));
            Assert.True(r.Result, r.Description);
            Logon("carl", "pw3");

            // Repeats the name and key of the first signup with another password and email, and
            // must be refused.
            var again = Wait<bool>(cb => api.APISignUpNewUser("carl", "x", "c2@example.com", key[1], key[0], cb));
            Assert.False(again.Result);
        }

        [Fact]
        public void ProfileAndPasswordsChange()
        {
            Logon("ann", "pw1");
            Assert.True(api.SyncAPIGetCustomerInfo());
            // The test sets FirstName on the object read from WellaNoSystem.Instance.Customer and
            // expects APIUpdateCustomerInfo to store it, after the password change has gone out
            // with the same object.
            ICustomers me = WellaNoSystem.Instance.Customer;
            me.FirstName = "Ann";
            Assert.True(Wait<bool>(cb => api.APIChangePassword("pw4", me, cb)).Result);
            Assert.True(Wait<bool>(cb => api.APIUpdateCustomerInfo(cb)).Result);
            Assert.True(api.SyncAPIGetCustomerInfo());
            Assert.Equal("Ann", WellaNoSystem.Instance.Customer.FirstName);
            // pw4 now replaces pw1: the old password is refused and the new one logs on.
            Assert.False(Wait<bool>(cb => api.APILogon("ann", "pw1", false, cb)).Result);
            Logon("ann", "pw4");

            // APIUpdatePassword is given the current password and then the new one, moving pw4 to
            // pw5, as the two API_ComparePassword calls confirm.
            Assert.True(Run(new APIUpdatePassword(0, "pw4", "pw5")).Result);
            Assert.True(Run(new API_ComparePassword("pw5")).Result);
            Assert.False(Run(new API_ComparePassword("pw4")).Result);
            // API_UpdateAccountSecurityPassword takes the new password first and the current one
            // second: pw4 is no longer current, so it is refused with status 2, while the call
            // with pw5 goes through and pw6 then logs on.
            var refused = Run(new API_UpdateAccountSecurityPassword("pw6", "pw4"));
            Assert.False(refused.Result);
            Assert.Equal(2, refused.status);
            Assert.True(Run(new API_UpdateAccountSecurityPassword("pw6", "pw5")).Result);
            Logon("ann", "pw6");
        }

        [Fact]
        public void CustomerInfoUpdateStoresTheChangedProfile()
        {
            Logon("ann", "pw1");
            Assert.True(api.SyncAPIGetCustomerInfo());
            // The change is made on the Customer held in WellaNoSystem.Instance and must survive a
            // fresh read from the server.
            WellaNoSystem.Instance.Customer.City = "Oslo";
            Assert.True(Wait<bool>(cb => api.APIUpdateCustomerInfo(cb)).Result);
            Assert.True(api.SyncAPIGetCustomerInfo());
            Assert.Equal("Oslo", WellaNoSystem.Instance.Customer.City);
        }

        [Fact]
        public void ListSearchAndDetails()
        {
            Logon("ann", "pw1");
            // Paths are backslash-separated: "\\" in C# is the root \, and "\\docs" is \docs.
            Assert.True(api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "docs").Result);
            Assert.True(Upload("\\docs", "report.txt", Bytes(100)).Result);

            var items = List("\\docs");
            var file = Assert.Single(items);
            Assert.Equal("\\docs\\report.txt", file.ObjPath);
            Assert.Equal(100, file.ObjSize);
            // The parent listing counts the file in the folder's SubFilesCount.
            Assert.Contains(List("\\"), i => i.ObjPath == "\\docs" && i.SubFilesCount == 1);

            // "port" matches report.txt by part of its name, and only that one path comes back.
            var found = Run(new APISearch("\\", "port"));
            Assert.True(found.Result, found.Description);
            Assert.Equal(new[] { "\\docs\\report.txt" }, found.ObjValue.Select(i => i.ObjPath));

            var detail = api.GetFileDetail("\\docs\\report.txt");
            Assert.True(detail.Result, detail.Description);
            Assert.Equal(100, detail.ObjValue.ObjSize);
            var folder = api.GetFolderDetail("\\docs");
            Assert.True(folder.Result, folder.Description);
            Assert.Equal(1, folder.ObjValue.SubFilesCount);
            // A path with no file gives Result false.
            Assert.False(api.GetFileDetail("\\docs\\none.txt").Result);
        }

        [Fact]
        public void CreateRenameCopyAndDelete()
        {
            Logon("ann", "pw1");
            Assert.True(api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "a").Result);
            // Creating a folder that already exists gives status 11.
            Assert.Equal(11, api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "a").status);
            Assert.False(string.IsNullOrEmpty(Run(new APINewEditFolderEx(new ObjItemBase { ObjPath = "\\" }, "b")).ObjValue));
            Assert.True(Upload("\\a", "x.txt", Bytes(10)).Result);

            // Renaming \a to c moves x.txt to \c\x.txt, where the detail lookup then finds it.
            Assert.True(Run(new APIRenameFolder(new ObjItemBase { ObjPath = "\\a" }, "c")).Result);
            var file = api.GetFileDetail("\\c\\x.txt").ObjValue;
            // APINewEditFile with a new name renames the file, here x.txt to y.txt.
            Assert.True(Run(new APINewEditFile(file, "y.txt")).Result);
            // The first copy names a file in its first argument, the second a folder in its second
            // argument with true; both go into \b.
            Assert.True(Run(new APICopy("\\c\\y.txt", "", "\\b", false, false)).Result);
            Assert.True(Run(new APICopy("", "\\c", "\\b", true, false)).Result);

            Assert.Equal(new[] { "\\b\\c", "\\b\\y.txt" }, List("\\b").Select(i => i.ObjPath).OrderBy(p => p));
            // The folder copy carried y.txt along, so \b\c\y.txt holds the same ten bytes as the
            // upload.
            Assert.Equal(Bytes(10), Download("\\b\\c\\y.txt"));
            // APIDeleteFolder is called with false for a file and true for a folder; afterwards a
            // download of the deleted file gives status 2, as does deleting the folder a second
            // time.
            Assert.True(Wait<bool>(cb => api.APIDeleteFolder("\\b\\y.txt", false, cb)).Result);
            Assert.Equal(2, Wait<ObjItemBase>(cb => api.APIDownloadFile("", new ObjItem { ObjPath = "\\b\\y.txt" }, new MemoryStream(), "", null, cb)).status);
            Assert.True(Wait<bool>(cb => api.APIDeleteFolder("\\b\\c", true, cb)).Result);
            Assert.Empty(List("\\b"));
            Assert.Equal(2, Wait<bool>(cb => api.APIDeleteFolder("\\b\\c", true, cb)).status);
        }

        [Fact]
        public void EditedFileKeepsADescriptionWithAnAmpersand()
        {
            Logon("ann", "pw1");
            Assert.True(Upload("\\", "x.txt", Bytes(10)).Result);
            var file = api.GetFileDetail("\\x.txt").ObjValue;
            // An unescaped & in a query or form string would end the field and leave only "R"; the
            // description must come back whole.
            file.ObjDescr = "R&D notes";
            Assert.True(Run(new APINewEditFile(file, "x.txt")).Result);
            Assert.Equal("R&D notes", api.GetFileDetail("\\x.txt").ObjValue.ObjDescr);
        }

        [Fact]
        public void BlockUploadResumesAfterStopAndDownloads()
        {
            Logon("ann", "pw1");
            // 3 * 1024 * 1024 + 5 = 3145733 bytes, a little over 3 MiB.
            byte[] data = Bytes(3 * 1024 * 1024 + 5);
            var halfway = new ManualResetEventSlim();
            var calls = new List<FuncResult<long>>();
            var ended = new SemaphoreSlim(0);
            // halfway is set once progress passes 1048576 bytes, so Stop comes after more than 1
            // MiB has gone out.
            var upload = new APIUploadPartOfFile("\\big", new List<UploadFileInfo> { FileOf("data.bin", data) },
                p => { if (p.DoneSize > 1024 * 1024) halfway.Set(); }, false, CancellationToken.None);
            // Each callback adds its result under a lock, as it can arrive on another thread, and
            // releases ended once, so each ended.Wait below consumes exactly one callback.
            upload.ActionCallback = r => { lock (calls) calls.Add(r); ended.Release(); };

            upload.SendRequestToServer();
            Assert.True(halfway.Wait(20000));
            // Stop must be accepted and still end in a callback, and the file must not exist on
            // the server yet.
            Assert.True(upload.Stop());
            Assert.True(ended.Wait(20000));
            Assert.False(api.GetFileDetail("\\big\\data.bin").Result);

            // SpinUntil calls Start repeatedly until it returns true, for up to 20 s; a false
            // Start is taken as blocks of the stopped run still being sent.
            Assert.True(SpinWait.SpinUntil(upload.Start, 20000), "blocks still in flight");
            Assert.True(ended.Wait(20000));
            // calls holds the stopped run's result first, so Last() is the resumed run's, which
            // must succeed and give back every byte.
            Assert.True(calls.Last().Result, calls.Last().Description);
            Assert.Equal(data, Download("\\big\\data.bin"));
        }

        /// <summary>A file whose reads fail from the first MiB on, as on a disk error, once blocks are being sent.</summary>
        private class FailingStream : MemoryStream
        {
            private readonly ManualResetEventSlim sending;

            public FailingStream(byte[] data, ManualResetEventSlim sending) : base(data)
            {
                this.sending = sending;
            }

            /// <summary>
            /// The check uses the position before the read: a read starting at 1048000 for 4096
            /// bytes still returns all 4096, and only reads starting at 1048576 or later wait for
            /// sending (up to 20 s) and then throw.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Position >= 1024 * 1024)
                {
                    sending.Wait(20000);
                    throw new IOException("read error");
                }
                return base.Read(buffer, offset, count);
            }
        }

        [Fact]
        public void BlockUploadFailsWhenTheFileCannotBeReadToTheEnd()
        {
            Logon("ann", "pw1");
            byte[] data = Bytes(3 * 1024 * 1024);
            var file = FileOf("data.bin", data);
            var sending = new ManualResetEventSlim();
            file.FileStreamReader = new FailingStream(data, sending);
            // The progress callback sets sending, so reads past the first MiB fail only after a
            // progress report has come; the whole upload must then give Result false.
            Assert.False(Run(new APIUploadPartOfFile("\\", new List<UploadFileInfo> { file }, p => sending.Set(), false, CancellationToken.None)).Result);
        }

        [Fact]
        public void BlockUploadOfAGzippedFileCountsItsUncompressedBytes()
        {
            Logon("ann", "pw1");
            byte[] text = System.Text.Encoding.ASCII.GetBytes(string.Join("\n", Enumerable.Range(0, 200000).Select(i => "line " + i)));
            ProgressInfo last = null;
            var upload = new APIUploadPartOfFile("\\", new List<UploadFileInfo> { FileOf("notes.txt", text) }, p => last = p, false, CancellationToken.None);

            Assert.True(Run(upload).Result);
            // Whatever size goes over the wire, the last progress report must count all 2288889
            // source bytes.
            Assert.Equal(text.Length, last.DoneSize);
        }

        [Fact]
        public void DropBoxIsCreatedListedAndUploadedTo()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "inbox");
            var created = api.CreateFileDropBox("\\inbox");
            Assert.True(created.Result, created.Description);
            Assert.False(string.IsNullOrEmpty(created.ObjValue));

            var boxes = api.GetDropBoxPathList("\\", WellaNoSystem.Instance.Customer.CustomerID);
            Assert.True(boxes.Result, boxes.Description);
            var box = Assert.Single(boxes.ObjValue);
            Assert.Equal("\\inbox", box.DropBoxPath);
            Assert.Equal(created.ObjValue, box.DropBoxURL);

            // The drop box is named by its folder name without the leading backslash, and with ""
            // as the subfolder the file lands directly in \inbox.
            var up = Wait<long>(cb => api.APIUploadFilesToDropbox("inbox", "", new List<UploadFileInfo> { FileOf("note.txt", Bytes(20)) }, null, false, cb));
            Assert.True(up.Result, up.Description);
            Assert.Equal(Bytes(20), Download("\\inbox\\note.txt"));
        }

        [Fact]
        public void DropBoxUploadIntoASubfolderWithAnAmpersandLandsThere()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "inbox");
            Assert.True(api.CreateFileDropBox("\\inbox").Result);
            // With "Q&A" as the subfolder the file must land in \inbox\Q&A, with the ampersand
            // kept in the name.
            var up = Wait<long>(cb => api.APIUploadFilesToDropbox("inbox", "Q&A", new List<UploadFileInfo> { FileOf("note.txt", Bytes(20)) }, null, false, cb));
            Assert.True(up.Result, up.Description);
            Assert.Equal(Bytes(20), Download("\\inbox\\Q&A\\note.txt"));
        }

        [Fact]
        public void ShareIsCreatedEditedInspectedAndDeleted()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "team");
            var made = api.EditShare(new ShareListDetail { ObjPath = "\\team", ShareName = "teamshare", toUsers = "bob", permissionID = 7 });
            Assert.True(made.Result, made.Description);
            long id = made.ObjValue;

            // SyncAPIGetEditshare takes a ready-made query fragment, so the caller writes the &
            // separators itself; shareDescr comes back as ShareDescr.
            Assert.True(api.SyncAPIGetEditshare("&shareID=" + id + "&shareDescr=plans").Result);
            var details = api.SyncAPIGetsharedetails(id);
            Assert.True(details.Result, details.Description);
            Assert.Equal("plans", details.ObjValue.ShareDescr);
            Assert.Equal("bob", details.ObjValue.Users);
            Assert.Equal("\\team", api.APIGetShareMoreInfoEx(id).ObjValue.ObjPath);
            Assert.Contains(api.APIGetShareListDetail("\\").ObjValue, s => s.ShareID == id && s.ShareName == "teamshare");

            Logon("bob", "pw2");
            // "\\\\ann" is \\ann, under which bob finds the folders ann shares with him.
            Assert.Contains(List("\\\\ann"), i => i.ObjPath == "\\\\ann\\team");
            var fullText = api.CheckShareUserSupportFullTextSearch("\\\\ann\\team");
            Assert.True(fullText.Result, fullText.Description);
            Assert.False(fullText.ObjValue);
            // Back as ann, the owner, to delete the share; afterwards its details can no longer be
            // read.
            Logon("ann", "pw1");
            Assert.True(api.SyncAPIDeleteShare(id).Result);
            Assert.False(api.SyncAPIGetsharedetails(id).Result);
        }

        [Fact]
        public void ShareNameWithAnAmpersandIsKeptWhole()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "team");
            var made = api.EditShare(new ShareListDetail { ObjPath = "\\team", ShareName = "R&D", toUsers = "bob", permissionID = 7 });
            Assert.True(made.Result, made.Description);
            // The name must come back as R&D, not cut off at the ampersand.
            Assert.Equal("R&D", api.SyncAPIGetsharedetails(made.ObjValue).ObjValue.ShareName);
        }

        [Fact]
        public void ShareOfAFolderGetsTheChosenPermission()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "team");
            long folder = api.GetFolderDetail("\\team").ObjValue.ObjID;
            var made = Run(new APIShare(folder, "team", "", 7, "", "\\team", "false", "bob", "N", "N"));
            Assert.True(made.Result, made.Description);
            // The share made from the folder's ObjID must be the only one listed and carry
            // permission 7.
            Assert.Equal(7, Assert.Single(api.APIGetShareListDetail("\\").ObjValue).permissionID);
        }

        [Fact]
        public async System.Threading.Tasks.Task PublishUrlAndQuickLinkServeTheFileWithoutLogon()
        {
            Logon("ann", "pw1");
            Assert.True(Upload("\\", "pub.txt", Bytes(30)).Result);
            var url = Wait<string>(cb => api.APIGetPublishUrl("\\pub.txt", cb));
            Assert.True(url.Result, url.Description);
            var link = api.CreateALink("\\pub.txt");
            Assert.True(link.Result, link.Description);
            Assert.True(link.ObjValue.ShareID > 0);
            // This HttpClient carries no session from the library, so the publish URL and the
            // quick-link URL must both serve the 30 bytes without a logon.
            using (var http = new HttpClient())
            {
                Assert.Equal(Bytes(30), await http.GetByteArrayAsync(url.ObjValue));
                Assert.Equal(Bytes(30), await http.GetByteArrayAsync(link.ObjValue.ShareURL));
            }
        }

        [Fact]
        public void LockHoldsAgainstAnotherUserUntilUnlocked()
        {
            Logon("ann", "pw1");
            api.SyncAPINewEditFolder(new ObjItem { ObjPath = "\\" }, "work");
            Upload("\\work", "plan.doc", Bytes(40));
            Assert.True(api.EditShare(new ShareListDetail { ObjPath = "\\work", ShareName = "work", toUsers = "bob", permissionID = 7 }).Result);
            // ann locks her own file; bob reaches the same file through the share as
            // \\ann\work\plan.doc.
            Assert.True(Run(new APILockUnlockFile("lock", "\\work\\plan.doc", "W", "E", 10, "", "", "true")).Result);

            var locks = Run(new APIGetLockPathList("\\work", false));
            Assert.True(locks.Result, locks.Description);
            Assert.Equal("ann", Assert.Single(locks.ObjValue).ObjLockedBy);
            // LockStatus is 1 while the lock is held and 0 after ann unlocks.
            Assert.Equal(1, Assert.Single(Run(new APIQueryLocksByClientApp("\\work\\plan.doc|")).ObjValue).LockStatus);

            Logon("bob", "pw2");
            string shared = "\\\\ann\\work\\plan.doc";
            var taken = Run(new APILockUnlockFile("lock", shared, "W", "E", 10, "", "", "true"));
            // Another user's lock attempt gives status 28 and names the holder, and bob's unlock
            // is refused with 28 as well.
            Assert.Equal(28, taken.status);
            Assert.Equal("ann", taken.ObjValue.ObjLockedBy);
            Assert.Equal(28, Run(new APILockUnlockFile("unlock", shared, "W", "E", 0, "", "", "true")).status);

            Logon("ann", "pw1");
            Assert.True(Run(new APILockUnlockFile("unlock", "\\work\\plan.doc", "W", "E", 0, "", "", "true")).Result);
            Assert.Equal(0, Assert.Single(Run(new APIQueryLocksByClientApp("\\work\\plan.doc|")).ObjValue).LockStatus);
            Logon("bob", "pw2");
            // Once ann has unlocked, bob's lock succeeds.
            Assert.True(Run(new APILockUnlockFile("lock", shared, "W", "E", 10, "", "", "true")).Result);
        }

        [Fact]
        public void QuotaCountsTheStoredBytes()
        {
            Logon("ann", "pw1");
            Upload("\\", "q.bin", Bytes(1000));
            AccountBalance balance = api.SyncAPIGetAccountBalance(true);
            // Both calls must count exactly the 1000 stored bytes; the upload's own result is not
            // checked.
            Assert.Equal(1000, balance.FileSpaceUsed);
            Assert.True(balance.Maxspace > 1000);
            Assert.Equal(1000, api.APIGetStorageSpace("\\").FileSpaceUsed);
        }

        [Fact]
        public void SettingsVersionUpdateAndKeys()
        {
            // These four calls run before any Logon, with the session the constructor cleared.
            Assert.True(Run(new APISetting()).Result);
            Assert.True(api.SyncAPIRedirect().Result);
            var update = Run(new API_UpdateWebDAV("1.2.3.4"));
            Assert.True(update.Result, update.Description);
            Assert.Equal("1.2.3.4", update.ObjValue.Version);
            Assert.True(Wait<bool>(cb => api.APICheckVersion("WebDAV", "1.2.3.4", cb)).Result);

            Logon("ann", "pw1");
            Assert.True(api.SyncAPIGetSettings().Result);
            var keys = Run(new APIGetEncryptKey());
            Assert.True(keys.Result, keys.Description);
            Assert.False(string.IsNullOrEmpty(keys.ObjValue.PublicKey));
            // A second APIGetEncryptKey gives the same private key, not a new pair.
            Assert.Equal(keys.ObjValue.PrivateKey, Run(new APIGetEncryptKey()).ObjValue.PrivateKey);
        }

        [Fact]
        public void DevicesRegisterAndReachEachOther()
        {
            string ses = Logon("ann", "pw1");
            var one = Wait<TALRORO.APILibrary.MOD.AuthCode>(cb => api.APIGetDeviceAuthCode("pc-1", "Office", "desk", "register", cb));
            var two = Wait<TALRORO.APILibrary.MOD.AuthCode>(cb => api.APIGetDeviceAuthCode("pc-2", "Home", "laptop", "register", cb));
            Assert.True(one.Result, one.Description);
            // Two registrations get different AuthCodeIDs; the permission check passes between
            // them and fails against "0".
            Assert.NotEqual(one.ObjValue.AuthCodeID, two.ObjValue.AuthCodeID);
            Assert.True(Wait<bool>(cb => api.APIUpdateDeviceInfo("pc-1", "Office 2", "desk", cb)).Result);
            Assert.True(Wait<bool>(cb => api.APIVerfiyDevicePermission(one.ObjValue.AuthCodeID, ses, two.ObjValue.AuthCodeID, cb)).Result);
            Assert.False(Wait<bool>(cb => api.APIVerfiyDevicePermission(one.ObjValue.AuthCodeID, ses, "0", cb)).Result);
            Assert.True(Wait<bool>(cb => api.APISendEventsToServer("pc-1", "v1", "viewer", "connected", cb)).Result);
            Assert.True(Run(new APIVerifyDevice(ses, "pc-1")).Result);
        }

        [Fact]
        public void GroupContactsMailAndStoreComments()
        {
            lock (server.Store)
            {
                // Setting bob's ParentId to ann's Id, under the store lock and before logon, puts
                // both in ann's group list, in the order ann, bob that Assert.Equal checks.
                server.Store.FindUser("bob").ParentId = server.Store.FindUser("ann").Id;
            }
            string ses = Logon("ann", "pw1");
            var members = api.APIGetGroupMemberList(ses);
            Assert.True(members.Result, members.Description);
            Assert.Equal(new[] { "ann", "bob" }, members.ObjValue.Select(m => m.UserName));
            Assert.True(api.APIGetContactsGroupNames().Result);
            Assert.True(api.GetContactsByGroup(1).Result);

            Assert.True(Wait<bool>(cb => api.APISendEmail("bob@example.com", "Hi", "Hello & bye", cb)).Result);
            Assert.True(Wait<bool>(cb => api.APIPostComments("5", "Fine", "Ann", "", true, cb)).Result);
            // CheckStoreComments gives ObjValue true before APIDoneStoreComments and false after
            // it.
            Assert.True(Wait<bool>(cb => api.APICheckStoreComments("1.0", cb)).ObjValue);
            Assert.True(Wait<bool>(cb => api.APIDoneStoreComments("", cb)).Result);
            Assert.False(Wait<bool>(cb => api.APICheckStoreComments("1.0", cb)).ObjValue);
            lock (server.Store)
            {
                // The mail body keeps its ampersand in the stored message.
                Assert.Contains(server.Store.Data.Messages, m => m.Kind == "email" && m.Body == "Hello & bye");
            }
        }

        [Fact]
        public void ContactGroupsAndContactsAreTheCallersOwn()
        {
            lock (server.Store)
            {
                // Groups and contacts are seeded for both users with fixed IDs; ann must see only
                // her group 7 and contact 9, not bob's 8 and 10.
                long ann = server.Store.FindUser("ann").Id, bob = server.Store.FindUser("bob").Id;
                server.Store.Data.ContactGroups.Add(new ContactGroup { Id = 7, UserId = ann, Name = "Friends" });
                server.Store.Data.ContactGroups.Add(new ContactGroup { Id = 8, UserId = bob, Name = "Bob's" });
                server.Store.Data.Contacts.Add(new Contact { Id = 9, UserId = ann, GroupId = 7, Email = "cy@example.com", City = "Oslo" });
                server.Store.Data.Contacts.Add(new Contact { Id = 10, UserId = bob, GroupId = 8, Email = "dee@example.com" });
            }
            Logon("ann", "pw1");

            var group = Assert.Single(api.APIGetContactsGroupNames().ObjValue);
            Assert.Equal((7L, "Friends"), (group.GroupID, group.GroupName));
            var contact = Assert.Single(api.GetContactsByGroup(7).ObjValue);
            Assert.Equal((9L, "cy@example.com", "Oslo"), (contact.ContactID, contact.Email, contact.City));
        }

        [Fact]
        public void PurchaseIsUnpaidLicenceRefusedAndNoCameras()
        {
            Logon("ann", "pw1");
            // A purchase and a licence allocation are both refused.
            Assert.False(Wait<bool>(cb => api.APIPurchase("receipt-1", cb)).Result);
            Assert.False(Wait<bool>(cb => api.APIAllocateLicense("KEY-1", "cam1", "", "hw1", "", "", "", "", cb)).Result);
            // a request that cannot be built (no camera name) still ends in a (failed) callback
            Assert.False(Wait<bool>(cb => api.APIAllocateLicense("KEY-1", null, "", "hw1", "", "", "", "", cb)).Result);

            // ann has no cameras: the list is empty, a camera lookup fails and there are no
            // licences, while the camera plan reads as the free plan.
            var cameras = Wait<List<ObjItem>>(cb => api.APIGetCameraList("\\", cb));
            Assert.True(cameras.Result, cameras.Description);
            Assert.Empty(cameras.ObjValue);
            Assert.False(Wait<CameraProperty>(cb => api.APIGetCamera("\\cam1", cb)).Result);
            Assert.Empty(Wait<List<CameraLicenses>>(cb => api.APIGetCameraLicenses(0, "", cb)).ObjValue);
            var plan = api.SyncAPIGetAccountBalance4Camera();
            Assert.True(plan.Result, plan.Description);
            Assert.True(plan.ObjValue.IsFreePlan);
        }
    }
}
