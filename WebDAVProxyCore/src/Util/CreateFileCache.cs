/*
 * Makes a private copy of a file before upload, so the upload reads from a snapshot instead of the
 * live file. The constructor fixes the copy's name next to the source. CreatePreUploadFileCache
 * copies the bytes, then checks that the source's size and modify time are unchanged. If either
 * differs it deletes the copy, and if both match it copies the source's times onto it. Callers
 * read TmpUploadFile after a true result and call ClearCache when done.
 */
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using System;
using System.IO;

namespace WebDAVProxyCore.Util
{
    public class CreateFileCache
    {
        public string TmpUploadFile
        {
            get
            {
                return tmpFile;
            }
        }
        /// <summary>
        /// file.Name serves as the source path; the GUID keeps copies from separate instances
        /// apart, e.g. C:\a\b.txt becomes C:\a\b.txt.{guid}.upload.
        /// </summary>
        public CreateFileCache(CustFileInfo file, string cacheSuffix = "upload")
        {
            oriFile = file;
            oriFilePath = file.Name;
            tmpFile = $"{oriFilePath}.{Guid.NewGuid().ToString()}.{cacheSuffix}";
        }
        
        public bool CreatePreUploadFileCache()
        {
            if (string.IsNullOrEmpty(oriFilePath))
            {
                return false;
            }
            
            // Total bytes written, compared later with the size recorded before the copy.
            long writtenLen = 0;
            try
            {
                // Size and modify time come from the CustFileInfo passed to the constructor, not
                // from a fresh read, so changes made since construction also fail the check.
                long oriFileSize = oriFile.Size;
                DateTime oriFileTime = oriFile.LastModifyTime;

                // 开始复制
                if (LongFile.Exists(tmpFile))
                {
                    LongFile.Delete(tmpFile);
                }
                // The copy is opened exclusively, while the source allows other readers, writers
                // and deleters; changes made during the copy are caught by the check afterwards.
                using (FileStream fsw = LongFile.Open(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (FileStream fsr = LongFile.Open(oriFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // 128 KB chunks, with a flush after each write so the bytes reach the file
                        // as the copy proceeds.
                        byte[] data = new byte[128 * 1024]; // 读取缓冲区
                        while (true)
                        {
                            int len = fsr.Read(data, 0, data.Length);
                            if (len <= 0)
                            {
                                break;
                            }
                            else
                            {
                                fsw.Write(data, 0, len);
                                fsw.Flush();
                                writtenLen += len;
                            }
                        }
                        fsr.Close();
                        fsr.Dispose();
                    }
                }

                // Example: the recorded size is 1000 bytes but another writer appended 200 during
                // the copy, so writtenLen is 1200 and the copy is deleted with false returned; a
                // changed modify time fails the same way.
                CustFileInfo modifiedOriFile = LongFile.GetFileAttributes(oriFilePath);
                if (LongFile.Exists(oriFilePath) && oriFileSize == writtenLen && oriFileTime == modifiedOriFile.LastModifyTime)
                {
                    // The result of SetFileTime is ignored, so a failure to set the times still
                    // returns true.
                    SetFileTime();
                    return true;
                }
                else
                {
                    // clear
                    LogUtil.LogError($"Failed to create upload cache file, tmpFile:{tmpFile}, " +
                        $"file size:{oriFileSize}, modify time:{oriFileTime}, file path:{oriFilePath}," +
                        $"now file size:{writtenLen}, modify time:{modifiedOriFile.LastModifyTime}");
                    if (LongFile.Exists(tmpFile))
                    {
                        LongFile.Delete(tmpFile);
                    }
                    return false;
                }
            }
            catch (Exception exp)
            {
                // Any exception during the copy removes the partial copy and falls through to
                // false.
                LogUtil.LogError(exp);
                // clear
                if (LongFile.Exists(tmpFile))
                {
                    LongFile.Delete(tmpFile);
                }
            }
            
            return false;
        }

        /// <summary>
        /// Clear tmp cache file
        /// </summary>
        public bool ClearCache()
        {
            // Returns true when the copy is absent or was deleted, false only when the check or
            // the delete throws.
            try
            {
                if (LongFile.Exists(tmpFile))
                {
                    LongFile.Delete(tmpFile);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the source's times to the copy through File.SetCreationTime, then SetLastWriteTimeEx
        /// (where no creation time is stored, setting it moves the write time); any exception returns
        /// false and leaves the copy in place.
        /// </summary>
        private bool SetFileTime()
        {
            try
            {
                File.SetCreationTime(tmpFile, oriFile.CreationTime);
                LongFile.SetLastWriteTimeEx(tmpFile, oriFile.LastModifyTime);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private CustFileInfo oriFile;
        private string oriFilePath;
        private string tmpFile;
    }
}
