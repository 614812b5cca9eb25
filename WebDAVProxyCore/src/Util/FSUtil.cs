using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// File reads and writes at an offset, for the storage providers' cache files (also named by an alias in LocalCache).
    /// </summary>
    public static class FSUtil
    {
        public static int ReadAt(string path, IntPtr buffer, int bufferLength, long offset)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset >= fs.Length)
                {
                    return 0;
                }
                fs.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[bufferLength];
                int n = fs.Read(buf, 0, bufferLength);
                Marshal.Copy(buf, 0, buffer, n);
                return n;
            }
        }

        /// <summary>
        /// Writes at offset (below 0 appends); paging I/O does not grow the file. Returns the bytes written and the new file length.
        /// </summary>
        public static int WriteAt(string path, IntPtr buffer, int bytesToWrite, long offset, bool bPagingIo, out long length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                length = fs.Length;
                if (offset < 0)
                {
                    offset = fs.Length;
                }
                if (bPagingIo)
                {
                    if (offset >= fs.Length)
                    {
                        return 0;
                    }
                    bytesToWrite = (int)Math.Min(bytesToWrite, fs.Length - offset);
                }
                byte[] buf = new byte[bytesToWrite];
                Marshal.Copy(buffer, buf, 0, bytesToWrite);
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(buf, 0, bytesToWrite);
                length = fs.Length;
                return bytesToWrite;
            }
        }
    }
}
