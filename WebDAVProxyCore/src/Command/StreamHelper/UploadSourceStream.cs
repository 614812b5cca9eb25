/*
 * Supplies upload data for a request, either from a recently written local cache file or straight
 * from the request body. The constructor looks for a matching cache file. If one opens, a
 * background task drains the request body and discards it while Read serves bytes from the file.
 * Read and the task share the fastEnd flag: once Read nears the end of the file, the task switches
 * to a 512 KB buffer to finish draining faster. Close belongs after reading, so that the task ends
 * before the file is released.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using WebDAVProxyCore.Http;
using WebDAVProxyCore.Util;
using TALRORO.Common;

namespace WebDAVProxyCore.Command.StreamHelper
{
    class UploadSourceStream
    {
        HttpRequest _request;
        FileStream cachefileStream;
        /// <summary>
        /// Bytes handed out by Read so far, compared against TotalFileSize to decide fastEnd.
        /// </summary>
        long pos = 0;
               
        private Task readingTask;
        /// <summary>
        /// Written by Read and Close, and read by the drain task to pick its buffer size.
        /// </summary>
        private bool fastEnd = false;

        private string hashCode;

        public string GetMd5HashCode
        {
            get { return hashCode; }
        }

        public UploadSourceStream(HttpRequest request)
        {
            _request = request;
            
            string fileName;
            string requestpath = _request.RequestPath;
            int ix = 0;
            ix = requestpath.LastIndexOf("/");
            if (ix >= 0)
            {
                fileName = requestpath.Substring(ix + 1);
            }
            else
            {
                fileName = requestpath;
            }
            
            // Built from the last path segment, so 'report.docx' becomes the pattern
            // 'report*.docx'. A name without a dot is matched exactly.
            string searchPattern = fileName;
            
            ix = fileName.LastIndexOf(".");
            if (ix >= 0)
            {
                string fileshort = fileName.Substring(0, ix);
                string extension = fileName.Substring(ix + 1);
                searchPattern = fileshort + "*." + extension;
            }

            string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var di = new DirectoryInfo(winPath + "\\ServiceProfiles\\LocalService\\AppData\\Local\\Temp\\TfsStore\\Tfs_DAV");
            
            System.IO.FileInfo[] fis = di.GetFiles(searchPattern);
            // Sorts oldest first by creation time, so the earliest qualifying candidate wins the
            // loop below.
            Array.Sort(fis, (a, b) => {
                if (a.CreationTime > b.CreationTime)
                {
                    return 1;
                }
                else if (a.CreationTime < b.CreationTime)
                {
                    return -1;
                }
                return 0;
            });
                    
            foreach (var file in fis)
            {
                try
                {
                    // Only non-empty files created in the last 10 seconds count as the cache for
                    // this upload.
                    if (file.CreationTime > DateTime.Now.AddSeconds(-10) && file.Length > 0)
                    {
                        //read this cache file
                        cachefileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                        // Reading one byte shows the file can be read, and the seek rewinds so
                        // Read starts at offset 0. A failure closes the stream and moves on to the
                        // next candidate.
                        cachefileStream.ReadByte();
                        cachefileStream.Seek(0, SeekOrigin.Begin);
                        break;
                    }
                }
                catch (Exception)
                {
                    if (cachefileStream != null)
                    {
                        cachefileStream.Close();
                    }
                    cachefileStream = null;
                }
            }

            // With no cache file, no task is started and Read takes bytes directly from the
            // request.
            if (cachefileStream != null) {
              
                readingTask = Task.Factory.StartNew(() =>
                {
                    byte[] tmp = new byte[1024];
                    byte[] fastEndBuffer = new byte[512 * 1024];
                    long posr = 0;
                    // The loop ends on shutdown, at end of body, on an error, or once posr equals
                    // TotalFileSize.
                    while (!WellaNoSystem.Instance.IsShuttingDown)
                    {
                        try
                        {
                            int r = 0;
                            if (!fastEnd)
                            {
                                r = _request.ReadBodyContent(tmp, 0, tmp.Length, true);
                            }
                            else
                            {
                                r = _request.ReadBodyContent(fastEndBuffer, 0, fastEndBuffer.Length, true);
                            }

                            if (r <= 0)
                            {
                                break;
                            }

                            posr += r;

                            if (posr == _request.TotalFileSize)
                                break;
                        }
                        catch (Exception e)
                        {
                            LogUtil.LogError(e);
                            break;
                        }
                    }
                }
            );
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int r = 0;
            if (cachefileStream != null)
            {
                r = cachefileStream.Read(buffer, offset, count);
                // Uses pos from before this read. Example: TotalFileSize 1,000,000, pos 900,000
                // and r 1,024 give 900,000 > 333,333 and 901,024 + 131,072 > 1,000,000, so fastEnd
                // turns on.
                if ((pos > (_request.TotalFileSize / 3)) && ((pos + r + 128 * 1024) > _request.TotalFileSize))
                    fastEnd = true;
            }
            else
            {
                r = _request.ReadBodyContent(buffer, offset, count, true);
            }

            pos = pos + r;

            return r;
        }

        public void Close()
        {
            if(readingTask != null)
            {
                // Keeps setting fastEnd and polls every 100 ms, blocking the caller until the
                // drain task has ended.
                while (!readingTask.IsCompleted)
                {
                    fastEnd = true;
                    Thread.Sleep(100);
                }
            }
            if (cachefileStream != null)
            {
                cachefileStream.Close();
                cachefileStream = null;
            }
        }
    }
}
