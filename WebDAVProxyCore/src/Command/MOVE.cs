/*
 * Handles WebDAV MOVE. Process rewrites the Destination URL into the host form used for the
 * relayed request, which RequestHeader reads back, then relays the move. When the destination is a
 * system file, it instead stores the source's content locally as that file, taken from the cache
 * or fetched from the server. Afterwards it clears the source's cache and the PROPFIND caches of
 * the source folder and the destination's parent, with a Move notification before and after.
 * ProcessSystemFile covers the reverse case: a system-file source moving to a normal destination
 * is gzip-compressed, uploaded with PUT and deleted locally.
 */
using DataContract.Command;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    public class MOVE : CommandBase
    {
        /// <summary>
        /// The absolute destination URL built in Process and used by RequestHeader; it stays null
        /// when the Destination header has no scheme.
        /// </summary>
        private String _destFolder;

        protected override void Process()
        {
            SendNotification(TransferAction.Move, 0, "");

            string destUrl = _request.Headers["Destination"];
            string destPath = destUrl;

            int pos = destUrl.IndexOf("://", StringComparison.OrdinalIgnoreCase);
            if (pos > 0)
            {
                int pos1 = destUrl.IndexOf("/", pos + 3, StringComparison.OrdinalIgnoreCase);
                if (pos1 > 0)
                {
                    destPath = destUrl.Substring(pos1);
                }

                string schema = "http://";
                if (destUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    schema = "https://";

                    string destpart = destPath;
                    if (!string.IsNullOrEmpty(_request.Token))
                    {
                        int iPosReq = destpart.IndexOf("/", 0);
                        destpart = destpart.Substring(iPosReq);
                    }
                    if (_request.GetConstructDataSet(_request.WindowsSSID).IsNameOrPasswordExist || _request.Token.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        _destFolder = schema + SystemUtil.CustDomain + destpart;
                    }
                    else
                    {                        
                        _destFolder = schema + _request.Token + "." + SystemUtil.CustDomain + destpart;
                    }
            }

            string path = "";
            // A non-system destination is relayed as a normal MOVE using the header from
            // RequestHeader.
            if (!IsSystemFile(destPath))
            {
                RelayRequest(false);
            }
            else
            {
                //save file cache
                CacheFile cacheFile = _reqCache.GetCachedFile();

                // The cache file name comes from the unescaped destination path, so %20 becomes a
                // space.
                path = System.Uri.UnescapeDataString(destPath);

                string cacheFolder = _reqCache.GetCacheFolderByToken();
                string destfile = Utility.CombinePath(cacheFolder, path);
                // Combining the cache folder with a client-supplied path could leave the folder
                // through ".." segments. IsWithinFolder rejects such destinations with 404 before
                // anything is deleted or written.
                if (!IsWithinFolder(cacheFolder, destfile))
                {
                    _response.Output404();
                    return;
                }
                // An existing destination file is replaced.
                if (System.IO.File.Exists(destfile))
                {
                    Utility.DeleteFile(destfile);
                }
                // A cached source is moved in a single file operation, so its cache entry no
                // longer exists afterwards.
                if (cacheFile.Status == CacheStatus.Cached)
                {
                    string fileCache = cacheFile.File.FullName;
                    File.Move(fileCache, destfile);
                }
                else 
                {
                    // Otherwise the source is fetched from the server with the request's own
                    // header. The response header and body are both written to the destination:
                    // the same header-plus-body layout that GET's range serving parses.
                    Relay relay = new Relay();
                    relay.ConnectTo();

                    FileStream fs = new FileStream(destfile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

                    string headerstr = _request.ConstructDFReqHeader(_request);

                    try
                    {
                        try
                        {
                            relay.SendDataToRemote(headerstr);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(string.Format("Catch in DownloadFileTask/relay.SendDataToRemote {0} ----- {1}", ex.Message, ex.StackTrace));
                            throw new Exceptions.ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                        }
                        LogUtil.LogInfo("Get " + _request.RequestPath + " in moving command");

                        byte[] buffer = null;
                        string responsestr = "";
                        try
                        {
                            responsestr = relay.ReadHeader();
                            LogUtil.LogInfo("Response::\r" + responsestr);

                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(string.Format("Catch in DownloadFileTask/relay.ReadHeader {0} ----- {1} \rHttpResponse: {2} \r file: {3}", ex.Message, ex.StackTrace, relay.httpParser.httpFirstLine, _request.RequestPath));

                            throw new Exceptions.ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                        }

                        int responsecode = relay.GetResponseCode();
                        // A non-200 answer removes the half-written file and answers the client
                        // with 404, without clearing caches or sending the final notification.
                        if (responsecode != 200)
                        {
                            relay.Close();
                            fs.Close();
                            Utility.DeleteFile(destfile);
                            _response.Output404();
                            return;
                        }

                        byte[] bufferHeader = System.Text.Encoding.UTF8.GetBytes(responsestr);
                        fs.Write(bufferHeader, 0, bufferHeader.Length);

                        buffer = new byte[32768];

                        // The copy stops at end of data or when the system is shutting down; read
                        // errors become server disconnects and write errors client disconnects.
                        while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                        {
                            int sz = 0;
                            try
                            {
                                sz = relay.ReadData(buffer);
                                if (sz <= 0)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(string.Format("Catch in DownloadFileTask/relay.ReadData {0} ----- {1} \rHttpResponse: {2} \r file: {3}", ex.Message, ex.StackTrace, relay.httpParser.httpFirstLine, _request.RequestPath));
                                throw new Exceptions.ServerDisconnectException("The connection to WebDAV server was lost.", ex);
                            }

                            try
                            {
                                fs.Write(buffer, 0, sz);
                            }
                            catch (IOException ex)
                            {
                                LogUtil.LogError(string.Format("Catch in DownloadFileTask/outputStream.Write {0} ----- {1} \r file: {2}", ex.Message, ex.StackTrace, _request.RequestPath));
                                throw new Exceptions.ClientDisconnectException("The connection to the client thas been disconnected!");
                            }
                        }
                        fs.Close();
                        relay.Finish();
                    }
                    catch
                    {
                        fs.Close();
                        relay.Close();
                        throw;
                    }
                }

                {
                    // The 201 is sent whether the data came from the cache or from the server.
                    _response.Output201();
                }
            }

            // The path is lower-cased before its parent is taken, so the depth-1 PROPFIND cache is
            // cleared for the destination's parent in lower case.
            path = destPath.ToLower();
            path = System.Uri.UnescapeDataString(path);
            path = Utility.GetParentPath(path);            
            // The first two calls clear the entries _reqCache holds for this request; the folder
            // cache is cleared for the source request path.
            _reqCache.ClearCacheFile();
            _reqCache.ClearFileOrFolderPROPFINDCache();
            _reqCache.ClearFolderCache(_request.RequestPath);
            _reqCache.ClearFolderPROPFINDCacheWithDepth1(path);
            // Sent only when control reaches the end; early returns and exceptions skip it.
            SendNotification(TransferAction.Move, 100, "");
        }

        /// <summary>
        /// Supplies the relayed request header, carrying the destination URL rewritten in Process.
        /// </summary>
        protected override string RequestHeader()
        {
            return _request.ConstructMOVEReqHeader(_destFolder, _request);
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether the file starts with the folder plus
        /// a trailing separator, so /cache/ab does not count as inside /cache/a. The comparison is
        /// case-sensitive only on Linux, and an empty folder means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string folder, string file)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string fileFull = Path.GetFullPath(file);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            StringComparison comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return fileFull.StartsWith(baseFull, comparison);
        }

        /// <summary>
        /// Reached when the source is a system file. If the destination is not a system file and a
        /// local copy exists, the copy is compressed and uploaded by PUT, the server's reply is
        /// read, and the local copy is deleted if the server accepted it. A 201 is sent on every path that does
        /// not throw.
        /// </summary>
        protected override void ProcessSystemFile()
        {
            //move file

            string dest = _request.Headers["Destination"];

            Uri destUri = new Uri(dest, UriKind.RelativeOrAbsolute);

            if (!IsSystemFile(dest))
            {
                SysFileCache sysCache = new SysFileCache(_reqCache);
                FileInfo cacheFile = sysCache.GetCacheFile();
                if (cacheFile != null && cacheFile.Exists)
                {
                    byte[] buf = null;
                    bool uploaded = false;
                    using (FileStream fs = new FileStream(cacheFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        MemoryStream ms = new MemoryStream();
                        using (GZipStream outputStream = new GZipStream(ms, CompressionMode.Compress, true))
                        {
                            byte[] tmpbyte = new byte[2 * 131072];

                            while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                            {
                                int read = fs.Read(tmpbyte, 0, tmpbyte.Length);
                                if (read <= 0)
                                    break;
                                outputStream.Write(tmpbyte, 0, read);
                            }

                            outputStream.Close();
                            // The whole compressed file is held in memory, and its length feeds
                            // the upload header.
                            buf = new byte[ms.Length];
                            ms.Seek(0, SeekOrigin.Begin);
                            ms.Read(buf, 0, buf.Length);
                        }
                    }
                    if (buf != null)
                    {
                        string destfile = dest;
                        int pos = dest.IndexOf("://", StringComparison.OrdinalIgnoreCase);
                        if (pos > 0)
                        {
                            int pos1 = dest.IndexOf("/", pos + 3, StringComparison.OrdinalIgnoreCase);
                            if (pos1 > 0)
                            {
                                destfile = dest.Substring(pos1);
                            }
                        }

                        Relay relay = new Relay();
                        relay.ConnectTo();
                        try
                        {

                        // The PUT header carries both the original file length and the compressed
                        // length.
                        string headerstr = _request.ConstructPUTReqHeader(destfile, cacheFile.Length, buf.Length, _request);
                        relay.SendDataToRemote(headerstr);
                        {
                            relay.SendDataToRemote(buf, 0, buf.Length);

                            string readheader = relay.ReadHeader();
                            uploaded = relay.GetResponseCode() >= 200 && relay.GetResponseCode() < 300;

                            byte[] buffer = new byte[2 * 65536];
                            int sz = 0;
                            // The response body is drained and discarded; only a read failure
                            // aborts the move, as a server disconnect.
                            while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                            {
                                try
                                {
                                    sz = relay.ReadData(buffer);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exceptions.ServerDisconnectException(ex.Message);
                                }

                                if (sz <= 0)
                                    break;
                            }
                        }

                        relay.Finish();
                        }
                        catch
                        {
                            relay.Close();
                            throw;
                        }
                    }

                    // The local system-file copy is deleted once the server accepts the upload.
                    if (uploaded)
                    {
                        sysCache.Delete();
                    }

                }
            }

            _response.Output201();
        }
    }
}
