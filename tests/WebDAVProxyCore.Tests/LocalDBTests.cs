/*
 * Checks that the cache clean-up refuses to delete a cached file whose metadata row for user 78
 * still has SyncStatus PUT. The file is written under the cache root's LocalCache\78\My Storage
 * folder, and the row is added through DBUtil with the same relative path. AllowToDelete must then
 * return false.
 */
using System;
using System.IO;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    /// <summary>
    /// The cache clean-up's check over the local metadata DB.
    /// </summary>
    public class LocalDBTests
    {
        [Fact]
        public void CacheCleanup_KeepsAFileNotYetUploaded()
        {
            string file = Path.Combine(TestEnv.Root, "cache", "LocalCache", "78", "My Storage", "draft.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "draft");
            DateTime t = DateTime.Now;
            Assert.True(new DBUtil(78).AddObjItemSync(new ObjItemBase
            {
                ObjID = 0, ObjPath = "\\draft.txt", ObjName = "draft.txt", ObjType = 1,
                ObjSize = 5, Uid = 78, SyncStatus = SyncStatus.PUT, CreateTime = t, ModifyTime = t, RefTime = t
            }).Result);

            Assert.False(new SafeDeleteCacheFile(file).AllowToDelete());
        }
    }
}
