using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// Jobs over the local metadata DB: the client search and the cache clean-up's check.
    /// </summary>
    [Collection("LocalDB")]
    public class LocalDBTests
    {
        private static void AddRow(long custID, long objID, string path, SyncStatus status)
        {
            DateTime t = DateTime.Now;
            Assert.True(new DBUtil(custID).AddObjItemSync(new ObjItemBase
            {
                ObjID = objID, ObjPath = path, ObjName = Path.GetFileName(path.Replace('\\', '/')), ObjType = 1,
                ObjSize = 5, Uid = custID, SyncStatus = status, CreateTime = t, ModifyTime = t, RefTime = t
            }).Result);
        }

        [Fact]
        public void Search_AnswersTheMatchingRowsWithTheirIDs()
        {
            AddRow(77, 4242, "\\docs\\report.txt", SyncStatus.SYNCED);
            byte[] body = Encoding.UTF8.GetBytes("<p>REQUEST_SearchFolderPath=\\docs</p><p>REQUEST_SearchName=rep*</p>");

            string resp = TestEnv.Run("SEARCH", "SEARCH /docs HTTP/1.1\r\nHost: 77-x.tok.a.b.c.d\r\nContent-Length: " + body.Length + "\r\n\r\n", TestEnv.Storage(), body);

            using GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(TestEnv.Body(resp))), CompressionMode.Decompress);
            string html = new StreamReader(gz).ReadToEnd();
            Assert.Contains("<p>RETURN_OBJPATH=\\docs\\report.txt</p>", html);
            Assert.Contains("<p>RETURN_OBJID=4242</p>", html);
        }

        [Fact]
        public void CacheCleanup_KeepsAFileNotYetUploaded()
        {
            string file = Path.Combine(TestEnv.Root, "cache", "LocalCache", "78", "My Storage", "draft.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "draft");
            AddRow(78, 0, "\\draft.txt", SyncStatus.PUT);

            Assert.False(new SafeDeleteCacheFile(file).AllowToDelete());
        }
    }
}
