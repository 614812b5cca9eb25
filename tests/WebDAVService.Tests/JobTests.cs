/*
 * Exercises each WebDAV verb and EXECUTE command end to end. Every test sends real requests
 * through the shared fixture's s.Dav, which takes a method, a path, an optional body and then
 * header name/value pairs. Each test checks the status, headers and body, then looks at the cloud
 * store, its lock records and the messages queued for the app to confirm the side effects. Tests
 * that touch s.Cloud.Store do so under lock on it. Tests that change shared state (the quota, the
 * password, static EXECUTE handlers, settings files) put it back in a finally block or before
 * asserting, because every test in the collection runs against the same server. Raw TcpClient
 * requests cover a chunked body cut short and a client that reads slowly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CloudStub;
using TALRORO.Common.Encryption;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Util;
using Xunit;
using static WebDAVService.Tests.Service;

namespace WebDAVService.Tests
{
    /// <summary>
    /// Each job of the service, through the running server and the cloud server stand-in.
    /// </summary>
    [Collection("service")]
    public class JobTests
    {
        /// <summary>
        /// Body for an exclusive write lock with an owner href; Lock and the LOCK tests reuse it,
        /// and the other-user test checks that its owner href is replaced in the listing.
        /// </summary>
        private const string LockBody = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope>"
            + "<D:locktype><D:write/></D:locktype><D:owner><D:href>alice</D:href></D:owner></D:lockinfo>";
        /// <summary>
        /// The one Service that xUnit hands to every class in the "service" collection; tests in
        /// one collection don't run in parallel, so the server, the cloud store and the app queue
        /// are shared in order.
        /// </summary>
        private readonly Service s;

        /// <summary>
        /// xUnit injects the collection's fixture here instead of creating a new one per test.
        /// </summary>
        public JobTests(Service service)
        {
            s = service;
        }

        /// <summary>
        /// Casts the status to int so asserts can compare it with plain numbers such as 207 or 423,
        /// which have no named HttpStatusCode member in some cases.
        /// </summary>
        private static int Code(HttpResponseMessage r) => (int)r.StatusCode;

        /// <summary>The multistatus response element of the item whose href ends with the name.</summary>
        private static string Entry(string multistatus, string name)
        {
            // Splitting on the opening tag gives one segment per response, plus whatever comes
            // before the first one; the first segment whose href text ends with the name wins, so
            // a name like "/lk/l.docx" picks that item's props and not the parent folder's.
            foreach (string part in multistatus.Split("<D:response>"))
                if (part.Contains(name + "</D:href>"))
                    return part;
            // No matching href gives null, so a later Assert.Contains fails on that entry instead
            // of matching text from some other item.
            return null;
        }

        private string Lock(string path)
        {
            // A fresh LOCK with a 600 second timeout; a caller's lock that isn't granted fails the
            // test right here.
            HttpResponseMessage r = s.Dav("LOCK", path, LockBody, "Timeout", "Second-600");
            Assert.Equal(200, Code(r));
            // The Lock-Token header comes wrapped in angle brackets, e.g. "<opaquelocktoken:abc>";
            // trimming gives "opaquelocktoken:abc", which callers wrap again in "(<...>)" for If
            // or "<...>" for Lock-Token.
            return Header(r, "Lock-Token").Trim('<', '>');
        }

        [Fact]
        public void Options_AdvertisesTheVerbs()
        {
            HttpResponseMessage r = s.Dav("OPTIONS", "/");

            Assert.Equal(200, Code(r));
            // The DAV header must start with compliance classes 1 and 2, class 2 being the one
            // that includes locking.
            Assert.StartsWith("1, 2", Header(r, "DAV"));
            // Allow is one comma-separated string, so each verb is looked for as a substring of
            // it.
            foreach (string verb in new[] { "GET", "PUT", "DELETE", "COPY", "MOVE", "MKCOL", "PROPFIND", "PROPPATCH", "LOCK", "UNLOCK" })
                Assert.Contains(verb, Header(r, "Allow"));
        }

        [Fact]
        public void PutGetHeadDelete_WorkOnTheCloudFilesOfTheSettingsUser()
        {
            // The first PUT creates the file (201) and a second PUT to the same path replaces it
            // (204); the cloud is read with backslash paths, the form the store uses.
            Assert.Equal(201, Code(s.Dav("PUT", "/a.txt", "hello world")));
            Assert.Equal("hello world", s.CloudText("\\a.txt"));
            Assert.Equal(204, Code(s.Dav("PUT", "/a.txt", "hello again!")));

            HttpResponseMessage get = s.Dav("GET", "/a.txt");
            Assert.Equal("hello again!", Text(get));
            // "hello again!" is 12 bytes, so bytes 6 through 10 are the five bytes "again" and the
            // total after the slash is 12.
            HttpResponseMessage part = s.Dav("GET", "/a.txt", null, "Range", "bytes=6-10");
            Assert.Equal(206, Code(part));
            Assert.Equal("bytes 6-10/12", Header(part, "Content-Range"));
            Assert.Equal("again", Text(part));
            // Sending back the Last-Modified of the full GET as If-Modified-Since must give 304,
            // since nothing changed in between.
            Assert.Equal(304, Code(s.Dav("GET", "/a.txt", null, "If-Modified-Since", Header(get, "Last-Modified"))));
            HttpResponseMessage head = s.Dav("HEAD", "/a.txt");
            Assert.Equal(200, Code(head));
            Assert.Equal("12", Header(head, "Content-Length"));

            Assert.Equal(204, Code(s.Dav("DELETE", "/a.txt")));
            Assert.Null(s.CloudNode("\\a.txt"));
            Assert.Equal(404, Code(s.Dav("GET", "/a.txt")));
        }

        [Fact]
        public void Put_SendsUploadProgressToTheApp_UpTo100Percent()
        {
            // A 100000 byte body, so the upload is large enough to report progress before it
            // reaches 100.
            Assert.Equal(201, Code(s.Dav("PUT", "/up.txt", new string('u', 100000))));

            Assert.NotNull(s.App.Next(i => i.ObjPath == "/up.txt" && i.Action.ToString() == "File" && i.Precentage == 100));
        }

        [Fact]
        public void Put_ThatFailsToUpload_LeavesNoCacheThatGetServes()
        {
            Assert.Equal(201, Code(s.Dav("PUT", "/pf.txt", "AAAA")));
            // The cloud store is also read and written by the server's threads, so the quota is
            // changed only while holding its lock.
            lock (s.Cloud.Store)
                s.Alice.MaxSpace = 0;
            try
            {
                // With no space left the second upload fails, and the service answers 503.
                Assert.Equal(503, Code(s.Dav("PUT", "/pf.txt", "BBBB")));
            }
            finally
            {
                // The quota is put back even if the assert fails, or every later PUT in the
                // collection would fail too.
                lock (s.Cloud.Store)
                    s.Alice.MaxSpace = Store.DefaultMaxSpace;
            }

            // The failed PUT's "BBBB" must not be left where GET would serve it; the earlier
            // upload's bytes come back.
            Assert.Equal("AAAA", Text(s.Dav("GET", "/pf.txt")));
        }

        [Fact]
        public void Put_SendsProgressToTheApp_WhichStopsIt()
        {
            // An 8 MiB body, large enough that the upload is still running when the test stops it.
            const int size = 8 * 1024 * 1024;
            Assert.Equal(201, Code(s.Dav("PUT", "/ps.txt", "AAAA")));
            // The PUT runs on a worker thread because it only returns after the transfer ends, and
            // the test thread must meanwhile wait for the progress message and stop it.
            System.Threading.Tasks.Task<HttpResponseMessage> put = System.Threading.Tasks.Task.Run(() => s.Dav("PUT", "/ps.txt", new string('B', size)));

            // Waits for a File progress message for this path whose size is the whole body; its
            // TransferItemID is what StopTransfer needs.
            dynamic progress = s.App.Next(i => i.ObjPath == "/ps.txt" && i.Action.ToString() == "File" && i.ObjSize == size);
            Assert.NotNull(progress);
            s.App.StopTransfer((string)progress.TransferItemID);

            // A stopped upload ends in 503 and the cloud still holds the earlier "AAAA".
            Assert.Equal(503, Code(put.Result));
            Assert.Equal("AAAA", s.CloudText("\\ps.txt"));
        }

        [Fact]
        public void Requests_WithoutAValidLogon_GetTheHandlersAnswers_UntilTheSettingsAreRight()
        {
            // The file is put straight into the cloud so that it exists before the logon is
            // broken.
            s.CloudPut("\\seen\\seen.txt", Encoding.UTF8.GetBytes("seen"));
            // Logging off first makes the next request log on again with the wrong password that
            // is set next.
            s.Logoff();
            s.SetPassword("wrong");
            try
            {
                // With no valid logon, reads answer 404 and writes 503 instead of an
                // authentication error, and the app is told the connection was lost.
                HttpResponseMessage list = s.Dav("PROPFIND", "/seen", null, "Depth", "1");
                Assert.Equal(404, Code(list));
                Assert.Equal(404, Code(s.Dav("GET", "/seen/seen.txt")));
                Assert.Equal(503, Code(s.Dav("PUT", "/new.txt", "x")));
                Assert.NotNull(s.App.Next(i => i.Action.ToString() == "Disconnect"));
            }
            finally
            {
                // The right password is restored and the session dropped, so the next request logs
                // on afresh; the last GET proves it works again.
                s.SetPassword("pw");
                s.Logoff();
            }
            Assert.Equal("seen", Text(s.Dav("GET", "/seen/seen.txt")));
        }

        [Fact]
        public void LockRefreshUnlock_AndPropfindShowsTheLock()
        {
            Assert.Equal(201, Code(s.Dav("MKCOL", "/lk")));
            s.Dav("PUT", "/lk/l.docx", "doc");
            // The returned token is in the opaquelocktoken URI form, and the cloud records the
            // lock as held by the fixture's first user.
            string token = Lock("/lk/l.docx");
            Assert.StartsWith("opaquelocktoken:", token);
            Assert.Equal(s.Alice.Id, s.CloudLock("\\lk\\l.docx").LockedById);

            string listing = Text(s.Dav("PROPFIND", "/lk", null, "Depth", "1"));
            string entry = Entry(listing, "/lk/l.docx");
            // The Depth 1 listing shows the token inside the locktoken href of this item's
            // lockdiscovery.
            Assert.Contains(token + "</D:href></D:locktoken>", entry);
            // Unlike a lock held by another user, one's own lock adds no Win32FileAttributes to
            // the entry.
            Assert.DoesNotContain("Win32FileAttributes", entry);
            Assert.Contains(token, Text(s.Dav("PROPFIND", "/lk/l.docx", null, "Depth", "0")));

            // A LOCK with no body but an If header holding the token refreshes the lock, and the
            // answer carries the new 900 second timeout.
            HttpResponseMessage refresh = s.Dav("LOCK", "/lk/l.docx", null, "Timeout", "Second-900", "If", "(<" + token + ">)");
            Assert.Equal(200, Code(refresh));
            Assert.Contains("Second-900", Text(refresh));
            // A PUT that doesn't present the token is refused with 423; the same PUT with the If
            // header is let through.
            Assert.Equal(423, Code(s.Dav("PUT", "/lk/l.docx", "new")));
            Assert.Equal(204, Code(s.Dav("PUT", "/lk/l.docx", "new", "If", "(<" + token + ">)")));

            // UNLOCK takes the token in angle brackets; afterwards neither the cloud nor PROPFIND
            // shows any lock.
            Assert.Equal(204, Code(s.Dav("UNLOCK", "/lk/l.docx", null, "Lock-Token", "<" + token + ">")));
            Assert.Null(s.CloudLock("\\lk\\l.docx"));
            Assert.DoesNotContain("lockdiscovery", Text(s.Dav("PROPFIND", "/lk/l.docx", null, "Depth", "0")));
        }

        [Fact]
        public void Lock_OfAFileLockedByAnotherUser_Is423_AndTheListingMarksItReadOnly()
        {
            s.Dav("MKCOL", "/theirs");
            s.CloudPut("\\theirs\\theirs.docx", Encoding.UTF8.GetBytes("bob's"));
            // The lock goes straight into the store with s.Bob as LockedById on a file of the
            // first user, an hour long, so no request made here could have set it.
            lock (s.Cloud.Store)
                s.Cloud.Store.Data.Locks.Add(new FileLock { OwnerId = s.Alice.Id, LockedById = s.Bob.Id, Path = "\\theirs\\theirs.docx", Type = "W", Scope = "E",
                    Token = "opaquelocktoken:bobs", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) });

            // Locking a file another user holds gives 423 Locked.
            HttpResponseMessage r = s.Dav("LOCK", "/theirs/theirs.docx", LockBody, "Timeout", "Second-600");
            Assert.Equal(423, Code(r));

            // the lock of another user as the service's auto-locking records it
            new LockManager(s.Alice.Id).AddorUpdate("\\theirs\\theirs.docx", new LockInfo { LockOwner = "bob", ExpirationInSecond = 600 });
            // With LockManager recording the other owner, the folder listing gives the file the
            // attribute value 00000001, which the test name calls read-only, and that owner's
            // href.
            string entry = Entry(Text(s.Dav("PROPFIND", "/theirs", null, "Depth", "1")), "/theirs/theirs.docx");
            Assert.Contains("<D:Win32FileAttributes>00000001</D:Win32FileAttributes>", entry);
            Assert.Contains("<D:owner><D:href>bob</D:href></D:owner>", entry);
            // The record is removed so later tests listing this path don't see the other owner.
            new LockManager(s.Alice.Id).Remove("\\theirs\\theirs.docx");
        }

        [Fact]
        public void Mkcol_OnAnExistingFolderOrUnderAMissingParent_IsAConflict()
        {
            s.Dav("MKCOL", "/mk");
            // MKCOL on a folder that already exists is 409 here, as is one whose parent folder
            // doesn't exist.
            Assert.Equal(409, Code(s.Dav("MKCOL", "/mk")));
            Assert.Equal(409, Code(s.Dav("MKCOL", "/no-such/mk")));
        }

        [Fact]
        public void Put_ChunkedBodyCutMidChunk_StoresNothing()
        {
            using TcpClient client = new TcpClient();
            // A raw socket is used so the body can be cut off in the middle of a chunk.
            client.Connect("127.0.0.1", s.Port);
            NetworkStream net = client.GetStream();
            // A 20 second read timeout keeps the test from hanging if the server never answers.
            net.ReadTimeout = 20000;
            // The chunk size line "a" is hex for 10 bytes, but only the 5 bytes "hello" follow,
            // with no closing CRLF and no final zero chunk.
            byte[] req = Encoding.ASCII.GetBytes("PUT /cut.txt HTTP/1.1\r\nHost: 127.0.0.1\r\nTransfer-Encoding: chunked\r\n\r\na\r\nhello");
            net.Write(req, 0, req.Length);
            // Shutting down the send side gives the server end of stream mid-chunk while the
            // socket stays open to read the answer.
            client.Client.Shutdown(SocketShutdown.Send);
            // Reads until the server closes the connection, so the whole answer is collected
            // whatever its status.
            string answer = new StreamReader(net).ReadToEnd();

            // Any answer but 201 is accepted; what matters is that nothing was stored under the
            // path.
            Assert.DoesNotContain(" 201 ", answer);
            Assert.Null(s.CloudNode("\\cut.txt"));
        }

        [Fact]
        public void MkcolCopyMove_WithAndWithoutOverwrite_AndTheConflictAnswer()
        {
            Assert.Equal(201, Code(s.Dav("MKCOL", "/cm")));
            Assert.NotNull(s.CloudNode("\\cm"));
            s.Dav("PUT", "/cm/a.txt", "A");
            s.Dav("PUT", "/cm/c.txt", "C");

            Assert.Equal(201, Code(s.Dav("COPY", "/cm/a.txt", null, "Destination", "/cm/b.txt")));
            Assert.Equal("A", s.CloudText("\\cm\\b.txt"));
            // Overwrite F onto an existing file is a precondition failure, 412.
            Assert.Equal(412, Code(s.Dav("COPY", "/cm/a.txt", null, "Destination", "/cm/c.txt", "Overwrite", "F")));

            // A MOVE with Overwrite F onto an existing file is answered 404 here, and the
            // destination is left as it was.
            Assert.Equal(404, Code(s.Dav("MOVE", "/cm/b.txt", null, "Destination", "/cm/c.txt", "Overwrite", "F")));
            Assert.Equal("C", s.CloudText("\\cm\\c.txt"));
            // The Destination may also be an absolute URL; with Overwrite T the existing file is
            // replaced (204) and the source goes away.
            Assert.Equal(204, Code(s.Dav("MOVE", "/cm/b.txt", null, "Destination", "http://localhost/cm/c.txt", "Overwrite", "T")));
            Assert.Equal("A", s.CloudText("\\cm\\c.txt"));
            Assert.Null(s.CloudNode("\\cm\\b.txt"));

            // the client saw the destination at another time than the cloud's: the move is refused
            s.Dav("PUT", "/cm/x.docx", "X");
            s.Dav("PUT", "/cm/y.docx", "Y");
            // The Cookie carries a LastModified older than the cloud's time for the destination,
            // so the service takes the client's copy as stale.
            HttpResponseMessage conflict = s.Dav("MOVE", "/cm/x.docx", null, "Destination", "/cm/y.docx", "Cookie", "LastModified=2020-01-01T00:00:00.0000000Z");
            Assert.Equal(409, Code(conflict));
            Assert.Equal("Y", s.CloudText("\\cm\\y.docx"));
            // Besides the 409, the app is told of the cloud conflict.
            Assert.NotNull(s.App.Next(i => i.Action.ToString() == "ActionCloudConflict"));
        }

        [Fact]
        public void Copy_OverwritingACachedFile_ServesTheCopiedBytes()
        {
            Assert.Equal(201, Code(s.Dav("MKCOL", "/cc")));
            s.CloudPut("\\cc\\src.txt", Encoding.UTF8.GetBytes("SSSS"));
            s.Dav("PUT", "/cc/dst.txt", "DDDD");
            // This GET puts the destination's bytes in the service's cache before the COPY.
            Assert.Equal("DDDD", Text(s.Dav("GET", "/cc/dst.txt")));

            Assert.Equal(204, Code(s.Dav("COPY", "/cc/src.txt", null, "Destination", "/cc/dst.txt", "Overwrite", "T")));

            // After the COPY, GET must serve the copied "SSSS", not the "DDDD" cached earlier.
            Assert.Equal("SSSS", Text(s.Dav("GET", "/cc/dst.txt")));
        }

        [Fact]
        public void Copy_OntoALockedFile_Is423()
        {
            Assert.Equal(201, Code(s.Dav("MKCOL", "/cl")));
            s.Dav("PUT", "/cl/a.txt", "A");
            s.Dav("PUT", "/cl/b.txt", "B");
            // The lock's token is thrown away, so the COPY below can't present it.
            Lock("/cl/b.txt");

            // Copying onto a locked file without its token is 423, and the locked file keeps its
            // bytes.
            Assert.Equal(423, Code(s.Dav("COPY", "/cl/a.txt", null, "Destination", "/cl/b.txt", "Overwrite", "T")));
            Assert.Equal("B", s.CloudText("\\cl\\b.txt"));
        }

        [Fact]
        public void Put_IntoAOneLetterFolderAtTheRoot_IsCreated()
        {
            // A folder whose name is one letter right under the root must work like any other
            // folder.
            Assert.Equal(201, Code(s.Dav("MKCOL", "/g")));
            Assert.Equal(201, Code(s.Dav("PUT", "/g/x", "x")));
            Assert.Equal("x", s.CloudText("\\g\\x"));
        }

        [Fact]
        public void Propfind_OfAFolderHoldingAPathPastTheLimit_TellsTheAppThatPath()
        {
            // "/lp/" plus 200 characters, a slash, 60 characters and ".txt" makes a file path 269
            // characters long, while the folder path itself is only 204.
            string folder = "/lp/" + new string('f', 200), file = folder + "/" + new string('n', 60) + ".txt";
            // Putting the file straight into the cloud also creates the folders above it in the
            // store.
            s.CloudPut(file.Replace('/', '\\'), Encoding.UTF8.GetBytes("x"));

            // The listing still succeeds (207) even though it holds the over-long path.
            Assert.Equal(207, Code(s.Dav("PROPFIND", folder, null, "Depth", "1")));

            // Waits up to 10 seconds for the long-path message; the list it holds has the path in
            // the same forward-slash form as the request.
            Assert.True(s.App.LongPaths.TryTake(out dynamic msg, TimeSpan.FromSeconds(10)));
            Assert.Contains(file, (System.Collections.Generic.List<string>)msg.PathList);
        }

        [Fact]
        public void Proppatch_SetsTheTimesAndTheHiddenAttribute()
        {
            s.Dav("PUT", "/p.docx", "p");
            // The body sets creation time, last-modified time and the attribute value 00000002
            // (the hidden bit the test name refers to) in the Win32 namespace.
            string body = "<?xml version=\"1.0\"?><D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:schemas-microsoft-com:\"><D:set><D:prop>"
                + "<Z:Win32CreationTime>Mon, 01 Jan 2024 10:00:00 GMT</Z:Win32CreationTime>"
                + "<Z:Win32LastModifiedTime>Tue, 02 Jan 2024 11:00:00 GMT</Z:Win32LastModifiedTime>"
                + "<Z:Win32FileAttributes>00000002</Z:Win32FileAttributes></D:prop></D:set></D:propertyupdate>";

            HttpResponseMessage r = s.Dav("PROPPATCH", "/p.docx", body);

            Assert.Equal(207, Code(r));
            // The multistatus lists the updated properties as empty elements under the b prefix.
            Assert.Contains("<b:Win32LastModifiedTime/><b:Win32FileAttributes/>", Text(r));
            // The service answers with a Set-Cookie holding the new last-modified time, the cookie
            // that LOCK and MOVE later compare against.
            Assert.Contains("LastModified=2024-01-02T11:00:00", Header(r, "Set-Cookie"));
            // A later PROPFIND shows the new last-modified time as getlastmodified.
            Assert.Contains("<D:getlastmodified>Tue, 02 Jan 2024 11:00:00 GMT<", Text(s.Dav("PROPFIND", "/p.docx", null, "Depth", "0")));
        }

        [Fact]
        public void Download_SendsProgressToTheApp_WhichStopsIt()
        {
            // 32 MiB of zeros, far more than the socket buffers hold, so the download can't finish
            // before the stop.
            const int size = 32 * 1024 * 1024;
            s.CloudPut("\\dl\\big.bin", new byte[size]);

            using TcpClient client = new TcpClient { ReceiveBufferSize = 16 * 1024 };
            client.Connect("127.0.0.1", s.Port);
            NetworkStream net = client.GetStream();
            net.ReadTimeout = 20000;
            byte[] req = Encoding.ASCII.GetBytes("GET /dl/big.bin HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            net.Write(req, 0, req.Length);

            // The first UpdateQueueItem message for the path gives the TransferItemID to stop.
            dynamic progress = s.App.Next(i => i.ObjPath == "/dl/big.bin" && i.Action.ToString() == "UpdateQueueItem");
            Assert.NotNull(progress);
            s.App.StopTransfer((string)progress.TransferItemID);

            long received = 0;
            byte[] buf = new byte[65536];
            try
            {
                // Reads until the server closes; a reset or the 20 second timeout comes out as
                // IOException, which also ends the loop.
                for (int n; (n = net.Read(buf, 0, buf.Length)) > 0; )
                    received += n;
            }
            catch (IOException)
            {
            }
            // Headers and body are counted together: at least one byte arrived, but fewer bytes
            // than the file alone, so the body was cut short.
            Assert.InRange(received, 1, size - 1);
            // The app also gets a message for the same item with Precentage 404 after the stop.
            Assert.NotNull(s.App.Next(i => i.TransferItemID == progress.TransferItemID && i.Precentage == 404));
        }

        [Fact]
        public void Download_OfAnEncryptedFile_AsksTheAppForTheKey_AndReportsAWrongOne()
        {
            // The file is stored under the encrypted-data folder with one key while the app
            // answers prompts with another.
            s.CloudPut("\\My Documents\\My Encrypted Data\\secret.txt", Encrypt("top secret", "k3y"));
            s.App.Key = "wrong";
            // With the wrong key the response body fails while it is read, which HttpClient turns
            // into an HttpRequestException.
            Assert.ThrowsAny<HttpRequestException>(() => Text(s.Dav("GET", "/My Documents/My Encrypted Data/secret.txt")));
            Assert.NotNull(s.App.Next(i => i.Action.ToString() == "ShowMessage" && ((string)i.Message).Contains("key is incorrect")));

            s.App.Key = "k3y";
            HttpResponseMessage r = s.Dav("GET", "/My Documents/My Encrypted Data/secret.txt");

            Assert.Equal("top secret", Text(r));
            // The prompt names the file by its cloud path with backslashes.
            Assert.Contains("\\My Documents\\My Encrypted Data\\secret.txt", s.App.KeyPrompts);
        }

        /// <summary>The layout DecStream reads: header (magic, salt, counter, key check), then AES-CTR.</summary>
        private static byte[] Encrypt(string text, string password)
        {
            // A fresh 16-byte salt and 16-byte starting counter for each call.
            byte[] salt = RandomNumberGenerator.GetBytes(16), counter = RandomNumberGenerator.GetBytes(16);
            byte[] key = DecStream.DeriveKey(password, salt), plain = Encoding.UTF8.GetBytes(text);
            // Header at offsets 0 (magic), 8 (salt, 16 bytes), 24 (counter, 16 bytes) and 40 (key
            // check), with the ciphertext after HeaderSize.
            byte[] file = new byte[DecStream.HeaderSize + plain.Length];
            DecStream.Magic.CopyTo(file, 0);
            salt.CopyTo(file, 8);
            counter.CopyTo(file, 24);
            DecStream.KeyCheck(key).CopyTo(file, 40);
            using Aes aes = Aes.Create();
            aes.Key = key;
            // CTR mode by hand: each 16-byte step encrypts the current counter with ECB to get a
            // pad and XORs it with that step's plain bytes.
            for (int i = 0; i < plain.Length; i += 16)
            {
                byte[] pad = aes.EncryptEcb(counter, PaddingMode.None);
                // The last block may be short: for 10 plain bytes only j 0 to 9 are written and
                // the rest of the pad is unused.
                for (int j = 0; j < 16 && i + j < plain.Length; j++)
                    file[DecStream.HeaderSize + i + j] = (byte)(plain[i + j] ^ pad[j]);
                // Adds one to the counter as a big-endian number: the last byte goes up, and only
                // when it wraps to 0 does the carry move left, so ...00 FF becomes ...01 00.
                for (int k = 15; k >= 0 && ++counter[k] == 0; k--)
                {
                }
            }
            return file;
        }

        [Fact]
        public void Execute_LockAction_UnlocksTheFileInTheCloud()
        {
            s.Dav("PUT", "/la.docx", "la");
            Lock("/la.docx");
            string unlocked = null;
            // CommandHandler is static, so this hook sees the LOCKACTION of any request until it
            // is cleared.
            EXECUTE.CommandHandler = path => unlocked = path;

            // The body is the cloud path to unlock; the JSON answer carries Result true, the hook
            // gets the same path, and the cloud lock is gone.
            string answer = Text(s.Dav("EXECUTE", "/LOCKACTION", "\\la.docx"));

            // Cleared before the asserts so a failing assert doesn't leave the hook set for later
            // tests.
            EXECUTE.CommandHandler = null;
            Assert.Contains("\"Result\":true", answer);
            Assert.Equal("\\la.docx", unlocked);
            Assert.Null(s.CloudLock("\\la.docx"));
            Assert.DoesNotContain("lockdiscovery", Text(s.Dav("PROPFIND", "/la.docx", null, "Depth", "0")));
        }

        [Fact]
        public void Execute_LockAction_FromAUserWithNoEarlierRequest_UnlocksThatUsersOwnFile()
        {
            // A settings file named after Windows SSID 4000 with the credentials of the second
            // user, who has made no request yet.
            string settings = Path.Combine(s.Root, "4000Settings.bin");
            File.WriteAllText(settings, "Username=bob\nPassword=pw\n");
            lock (s.Cloud.Store)
            {
                // The file and its lock are written straight into that user's cloud data, so only
                // the settings file links SSID 4000 to them.
                s.Cloud.Store.PutFile(s.Bob.Id, "\\s2.docx", Encoding.UTF8.GetBytes("s2"), s.Bob.Id, DateTime.UtcNow, DateTime.UtcNow);
                s.Cloud.Store.Data.Locks.Add(new FileLock { OwnerId = s.Bob.Id, LockedById = s.Bob.Id, Path = "\\s2.docx", Type = "W", Scope = "E",
                    Token = "opaquelocktoken:s2", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) });
            }
            try
            {
                // The x-WinSSID header picks the user, so the service has to log on from that
                // settings file before it can unlock.
                Assert.Contains("\"Result\":true", Text(s.Dav("EXECUTE", "/LOCKACTION", "\\s2.docx", "x-WinSSID", "4000")));
                lock (s.Cloud.Store)
                    Assert.Null(s.Cloud.Store.FindLock(s.Bob.Id, "\\s2.docx"));
            }
            finally
            {
                // The settings file is deleted even on failure so no other test logs on as that
                // user.
                File.Delete(settings);
            }
        }

        [Fact]
        public void Execute_Logoff_CleansUp_AndTheNextRequestLogsOnAgain()
        {
            s.Dav("PUT", "/lo.docx", "lo");
            Lock("/lo.docx");
            long cleaned = 0;
            // The static cleanup hook records which customer ID the logoff cleaned up; it is
            // cleared again before the asserts.
            EXECUTE.LogoffCleanupHandler = custID => cleaned = custID;
            int sessions;
            // The session count is read before logoff so that the new logon can be seen as exactly
            // one more session.
            lock (s.Cloud.Store)
                sessions = s.Cloud.Store.Data.Sessions.Count;

            s.Logoff();

            EXECUTE.LogoffCleanupHandler = null;
            Assert.Equal(s.Alice.Id, cleaned);
            // After logoff no dataset is left for the fixture's SSID.
            Assert.Null(ConstructDataSet.GetDataSetByWinSSID(SSID));
            // The next request logs on again by itself, and the lock taken before logoff no longer
            // shows.
            HttpResponseMessage r = s.Dav("PROPFIND", "/lo.docx", null, "Depth", "0");
            Assert.Equal(207, Code(r));
            Assert.DoesNotContain("lockdiscovery", Text(r));
            lock (s.Cloud.Store)
                Assert.Equal(sessions + 1, s.Cloud.Store.Data.Sessions.Count);
        }

        /// <summary>The Windows users 1000 (alice) and 2000 (bob), named by the hosts given to the body.</summary>
        private void AsTwoUsers(Action<string, string> body)
        {
            // Two settings files, one per Windows SSID, 1000 and 2000.
            string settingsA = Path.Combine(s.Root, "1000Settings.bin"), settingsB = Path.Combine(s.Root, "2000Settings.bin");
            File.WriteAllText(settingsA, "Username=alice\nPassword=pw\n");
            File.WriteAllText(settingsB, "Username=bob\nPassword=pw\n");
            try
            {
                // The SSID rides in the second label of the Host, so "127.1000.0.1" picks the
                // settings for 1000 and "127.2000.0.1" those for 2000.
                body("127.1000.0.1:" + s.Port, "127.2000.0.1:" + s.Port);
            }
            finally
            {
                // a request without an SSID in its host takes the first settings file's
                File.Delete(settingsA);
                File.Delete(settingsB);
            }
        }

        [Theory]
        [InlineData("bytes=0-4", "bytes 0-4/11", "hello")]
        [InlineData("bytes=6-", "bytes 6-10/11", "world")]
        [InlineData("bytes=6-100", "bytes 6-10/11", "world")]
        public void Get_RangeFromTheStart_OpenOrPastTheEnd_AnswersThePart(string range, string contentRange, string body)
        {
            // "hello world" is 11 bytes, so the last byte is at offset 10: "bytes=6-" and
            // "bytes=6-100" both end at 10 and give "world".
            s.Dav("PUT", "/range.txt", "hello world");

            HttpResponseMessage part = s.Dav("GET", "/range.txt", null, "Range", range);

            Assert.Equal(206, Code(part));
            Assert.Equal(contentRange, Header(part, "Content-Range"));
            Assert.Equal(body, Text(part));
        }

        [Fact]
        public void Get_WithTheETag_IsNotModified_WithAnOlderDate_IsSent()
        {
            s.Dav("PUT", "/cond.txt", "cond");
            HttpResponseMessage get = s.Dav("GET", "/cond.txt");

            // Sending back the ETag of the full GET in If-None-Match gives 304, while an
            // If-Modified-Since older than the file still gets the whole file.
            Assert.Equal(304, Code(s.Dav("GET", "/cond.txt", null, "If-None-Match", Header(get, "ETag"))));
            Assert.Equal(200, Code(s.Dav("GET", "/cond.txt", null, "If-Modified-Since", "Mon, 01 Jan 2024 10:00:00 GMT")));
        }

        [Fact]
        public void Lock_ComparesTheClientsLastModifiedCookie_AndAnotherTokenIsRefused()
        {
            s.Dav("MKCOL", "/ck");
            s.Dav("PUT", "/ck/c.docx", "c");
            // Only the name=value part of the Set-Cookie before the first ';' is sent back as
            // Cookie.
            string cookie = Header(s.Dav("GET", "/ck/c.docx"), "Set-Cookie").Split(';')[0];

            // A LastModified cookie older than the file's time makes LOCK answer 409; the current
            // cookie lets it through.
            Assert.Equal(409, Code(s.Dav("LOCK", "/ck/c.docx", LockBody, "Timeout", "Second-600", "Cookie", "LastModified=2020-01-01T00:00:00.0000000Z")));
            Assert.Equal(200, Code(s.Dav("LOCK", "/ck/c.docx", LockBody, "Timeout", "Second-600", "Cookie", cookie)));
            // Unlocking with a token other than the one held is 409.
            Assert.Equal(409, Code(s.Dav("UNLOCK", "/ck/c.docx", null, "Lock-Token", "<opaquelocktoken:other>")));

            s.CloudPut("\\ck2\\b.docx", Encoding.UTF8.GetBytes("b"));
            lock (s.Cloud.Store)
                s.Cloud.Store.Data.Locks.Add(new FileLock { OwnerId = s.Alice.Id, LockedById = s.Bob.Id, Path = "\\ck2\\b.docx", Type = "W", Scope = "E",
                    Token = "opaquelocktoken:bobs2", Time = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(1) });
            // Refreshing a lock held by another user with a token that isn't theirs is a failed
            // precondition, 412.
            Assert.Equal(412, Code(s.Dav("LOCK", "/ck2/b.docx", null, "Timeout", "Second-600", "If", "(<opaquelocktoken:other>)")));
        }

        [Fact]
        public void Search_AnswersTheListedRowsWithTheirIDs_AnUnknownVerbIs405()
        {
            s.Dav("MKCOL", "/srch");
            s.Dav("PUT", "/srch/report.txt", "report");
            // The folder is listed once before the search.
            s.Dav("PROPFIND", "/srch", null, "Depth", "1");

            // The search criteria travel as p elements of KEY=value pairs; "rep*" is a name
            // pattern that should match report.txt.
            string answer = Text(s.Dav("SEARCH", "/srch", "<p>REQUEST_SearchFolderPath=\\srch</p><p>REQUEST_SearchName=rep*</p>"));

            using GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(answer)), CompressionMode.Decompress);
            string html = new StreamReader(gz).ReadToEnd();
            Assert.Contains("<p>RETURN_OBJPATH=\\srch\\report.txt</p>", html);
            // Each row carries the cloud node's ID next to its backslash path.
            Assert.Contains("<p>RETURN_OBJID=" + s.CloudNode("\\srch\\report.txt").Id + "</p>", html);
            // A verb the service doesn't know is 405 Method Not Allowed.
            Assert.Equal(405, Code(s.Dav("BREW", "/pot")));
        }

        [Fact]
        public void Execute_LockedFileIsClosed_ReachesItsHandler()
        {
            string received = null;
            // The static hook captures the body; it is cleared before the asserts so later tests
            // don't hit it.
            EXECUTE.LockedFileIsClosedCommandHandler = cmd => received = cmd;

            // The body, here "12|" followed by a path, reaches the handler unchanged.
            string answer = Text(s.Dav("EXECUTE", "/LOCKEDFILEISCLOSED", "12|\\a.doc"));

            EXECUTE.LockedFileIsClosedCommandHandler = null;
            Assert.Contains("\"Result\":true", answer);
            Assert.Equal("12|\\a.doc", received);
        }

        [Fact]
        public void TwoWindowsUsers_EachSeeOnlyTheirOwnCloudFiles()
        {
            AsTwoUsers((a, b) =>
            {
                // Each user writes one file through their own Host, so the writes land in
                // different cloud accounts.
                Assert.Equal(201, Code(s.Dav("PUT", "/of-alice.txt", "a", "Host", a)));
                Assert.Equal(201, Code(s.Dav("PUT", "/of-bob.txt", "b", "Host", b)));

                // Each user's root listing must hold their own file and not the other's.
                string ofA = Text(s.Dav("PROPFIND", "/", null, "Depth", "1", "Host", a)), ofB = Text(s.Dav("PROPFIND", "/", null, "Depth", "1", "Host", b));
                Assert.True(ofA.Contains("of-alice.txt") && !ofA.Contains("of-bob.txt"), ofA);
                Assert.True(ofB.Contains("of-bob.txt") && !ofB.Contains("of-alice.txt"), ofB);
            });
        }

        [Fact]
        public void TwoWindowsUsers_EachFindOnlyTheirOwnFilesInTheLocalDB()
        {
            AsTwoUsers((a, b) =>
            {
                // both logged on before either writes
                s.Dav("PROPFIND", "/", null, "Depth", "0", "Host", a);
                s.Dav("PROPFIND", "/", null, "Depth", "0", "Host", b);
                Assert.Equal(201, Code(s.Dav("PUT", "/db-a.txt", "alice's", "Host", a)));
                Assert.Equal(201, Code(s.Dav("PUT", "/db-b.txt", "bob's", "Host", b)));

                // Each user gets 404 for the other user's file even by its exact path.
                Assert.Equal(404, Code(s.Dav("HEAD", "/db-a.txt", null, "Host", b)));
                Assert.Equal(404, Code(s.Dav("HEAD", "/db-b.txt", null, "Host", a)));
                Assert.Equal("alice's", Text(s.Dav("GET", "/db-a.txt", null, "Host", a)));
                Assert.Equal("bob's", Text(s.Dav("GET", "/db-b.txt", null, "Host", b)));
            });
        }

        [Fact]
        public void Execute_LockAction_UnlocksTheFileOfTheWinSSIDHeadersUser()
        {
            AsTwoUsers((a, b) =>
            {
                s.Dav("PUT", "/la-a.docx", "a", "Host", a);
                s.Dav("PUT", "/la-b.docx", "b", "Host", b);
                Assert.Equal(200, Code(s.Dav("LOCK", "/la-a.docx", LockBody, "Timeout", "Second-600", "Host", a)));
                Assert.Equal(200, Code(s.Dav("LOCK", "/la-b.docx", LockBody, "Timeout", "Second-600", "Host", b)));

                // The x-WinSSID header alone decides whose lock is removed, so 1000 unlocks one
                // user's file and 2000 the other's.
                Assert.Contains("\"Result\":true", Text(s.Dav("EXECUTE", "/LOCKACTION", "\\la-a.docx", "x-WinSSID", "1000")));
                Assert.Contains("\"Result\":true", Text(s.Dav("EXECUTE", "/LOCKACTION", "\\la-b.docx", "x-WinSSID", "2000")));
                lock (s.Cloud.Store)
                {
                    Assert.Null(s.Cloud.Store.FindLock(s.Alice.Id, "\\la-a.docx"));
                    Assert.Null(s.Cloud.Store.FindLock(s.Bob.Id, "\\la-b.docx"));
                }
            });
        }
    }
}
