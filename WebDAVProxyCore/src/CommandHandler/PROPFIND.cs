/*
 * Answers WebDAV PROPFIND requests with a 207 Multi-Status XML body that describes one resource
 * and, for a folder at Depth 1, its direct children. Process first scans the request body to
 * decide which standard properties to emit, and stores that choice in instance flags.
 * OutputWebdavFile and OutputWebdavFolder read those flags later, so the scan has to run before
 * any response element is built. OutputFileFolderList resolves the target through storageProvider,
 * builds one response element per item, and records over-long child paths in two instance lists.
 * SendLongPathMessage then reports those lists to the client session as a single notification.
 * When SystemUtil.isMacOS is set, the Windows-specific properties are left out.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;
using System.Xml;
using System.Net;
using TALRORO.Common.Util;
using WebDAV.SQLiteClient;
using DataContract.Command;

namespace WebDAVProxyCore.CommandHandler
{
    public class PROPFIND : CommandHandlerBase
    {
        /// <summary>
        /// Each ret flag starts true, so a request with no body gets every standard property; a
        /// body clears the flag of each property it does not name.
        /// </summary>
        bool retLastmodified = true;
        bool retContentLength = true;
        bool retCreationDate = true;
        bool retResType = true;
        bool retEtag = true;
        /// <summary>
        /// Filled by CheckPathLengthExceedsLimit while children are listed and read by
        /// SendLongPathMessage; the two lists grow in step, one name and one path per over-long
        /// child.
        /// </summary>
        List<string> namesExceedingLimit = new List<string>();
        List<string> pathsExceedingLimit = new List<string>();
        /// <summary>
        /// Set only when the request body names DAV:lockdiscovery; it is passed to
        /// storageProvider.GetLock for each file entry.
        /// </summary>
        bool lockdiscovery = false;

        protected override void Process()
        {
            string requestPath = _request.RequestPath;

            // An empty body leaves all ret flags true and lockdiscovery false.
            var postData = _request.ReadWholeBodyContent();
            if (!string.IsNullOrEmpty(postData))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced in
                // the body.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(postData);

                // Matching is by local name in the DAV: namespace anywhere in the document, so the
                // property counts wherever it appears in the body.
                XmlNodeList nlist = xmlDoc.GetElementsByTagName("getlastmodified", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    retLastmodified = false;
                nlist = xmlDoc.GetElementsByTagName("getcontentlength", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    retContentLength = false;

                nlist = xmlDoc.GetElementsByTagName("creationdate", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    retCreationDate = false;
                nlist = xmlDoc.GetElementsByTagName("resourcetype", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    retResType = false;
                nlist = xmlDoc.GetElementsByTagName("getetag", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    retEtag = false;
                
                //Detect if lock request patter through parsing request
                nlist = xmlDoc.GetElementsByTagName("lockdiscovery", "DAV:");
                if (nlist == null || nlist.Count == 0)
                    this.lockdiscovery = false;
                else
                    this.lockdiscovery = true;


            }   

            LogUtil.LogInfo("PROPFIND check path: " + requestPath);

            // Status, content type and Content-Location are prepared up front; OutputHeader writes
            // them only once the body has been built.
            _response.HttpStatusCode = 207;
            _response.HttpStatusDescription = "Multi-Status";
            _response.AddHeader("Content-Type", "text/xml");
            String fullPath = GetFullPath(requestPath);
            _response.AddHeader("Content-Location", fullPath);

            string host = WellaNoSystem.Instance.Host;

            // The request is refused with 404 only when both checks fail: the remote host is not
            // usable through the cache, and the session's configuration forbids offline mode.
            if (!CheckRemoteServer.IfWorkwithCache(host) && !_request.GetConstructDataSet(_request.WindowsSSID).configHelper.AllowOfflineMode)
            {
                LogUtil.LogInfo("PROPFIND:" + requestPath + " 404, because network error.");
                _response.Output404();
                    return;
            }

            string srchost = _request.SrcHost;
            string windowsSSID = _request.WindowsSSID;

            // A null result means the target could not be resolved, and that is answered with 404
            // rather than an empty multistatus.
            StringBuilder content = OutputFileFolderList(requestPath, srchost, windowsSSID);
            if (content == null)
            {
                LogUtil.LogInfo("PropFIND:" + requestPath + " 404");
                _response.Output404();
                return;

            }

            DateTime beginTime = DateTime.Now;

            string contentStr = content.ToString();
            // Content-Length is the UTF-8 byte count, so multi-byte characters in names are
            // counted in bytes rather than characters.
            byte[] cbuf = Encoding.UTF8.GetBytes(contentStr);
            _response.AddHeader("Content-Length", cbuf.Length.ToString());

            _response.OutputHeader(string.Empty);
            _response.Send(cbuf, 0, cbuf.Length);
            // The measured time covers only header output and sending, not the storage lookups
            // done in OutputFileFolderList.
            TimeSpan tsCost = DateTime.Now.Subtract(beginTime);
            LogUtil.LogInfo("Propfind, path=" + requestPath + "; send to client, cost=" + tsCost.TotalMilliseconds.ToString() + "ms");
        }

        /// <summary>
        /// Builds the complete multistatus document, or returns null when the path cannot be found.
        /// The b prefix declared on the root is the one the b:dt type attributes on individual
        /// properties refer to.
        /// </summary>
        private StringBuilder OutputFileFolderList(string path, string srchost = "", string windowsSSID = "")
        {
            StringBuilder prop = new StringBuilder();
            string startstr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            startstr += "<D:multistatus xmlns:D=\"DAV:\" xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/\">";
            prop.Append(startstr + "\r\n");

            XmlNode propFindNode = null;
            var postData = _request.ReadWholeBodyContent();
            if (!string.IsNullOrEmpty(postData))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(postData);

                XmlNodeList nlist = xmlDoc.GetElementsByTagName("propfind", "DAV:");
                // The null-conditional chain yields null instead of throwing when there is no
                // propfind element, when it has no child, or when that child has no children.
                propFindNode = nlist.Item(0)?.ChildNodes.Item(0)?.FirstChild;

            }

            ObjItem curFolder = null;
            // A path ending in the drive-test file name gets a synthesized file item instead of a
            // storage lookup, so it is reported as existing whatever storage holds. Its times are
            // the current time, and RefTime lies five seconds ahead.
            if (path.EndsWith(MappedDrives.FilenameForDriveTesting, StringComparison.OrdinalIgnoreCase))
            {
                curFolder = new ObjItem();
                curFolder.ObjType = (int)ObjectType.FTP_FILE;
                curFolder.ObjName = MappedDrives.FilenameForDriveTesting;
                curFolder.ObjPath = path;
                curFolder.ModifyTime = DateTime.Now;
                curFolder.CreateTime = DateTime.Now;
                curFolder.RefTime = DateTime.Now.AddSeconds(5);
            }
            else
                curFolder = storageProvider.GetInfoWithCache(path);

            if (curFolder == null)
            {
                LogUtil.LogInfo("PropFind: could not find " + path);
                return null;
            }

            // orginalURL is the client-facing URL used as the href of the requested item; child
            // hrefs are built the same way from their own paths.
            string orginalURL = GetFullPath(path);
            if (curFolder.ObjType == (int)ObjectType.FTP_FILE)
            {
                prop.Append(OutputWebdavFile(curFolder, orginalURL, true));

                string extension = System.IO.Path.GetExtension(path);
                // When the extension is ".3dm" in any letter case, RemoveLastModifiedHeader is
                // called after the file entry is written.
                if (string.Compare(extension, ".3dm", true) == 0)
                {
                    RemoveLastModifiedHeader(path);
                }

            }
            else
            {
                // Only a parsed value of exactly 1 lists children; any other result, including one
                // from a missing header, reports the folder alone.
                int depth = StringUtil.StrToInt(_request.ReadHeadValue("Depth"));  //0,1, infinity
  
                prop.Append(OutputWebdavFolder(curFolder, orginalURL));
                if (depth == 1)
                {   
                    // The two timers here write to the performance log only when a stage takes
                    // longer than 2000 ms.
                    DateTime dt = DateTime.Now;
                    List<ObjItem> subObjList = storageProvider.GetSubFileFolderList(path, false, null);
                    TimeSpan ts = DateTime.Now.Subtract(dt);
                    if (ts.TotalMilliseconds > 2000)
                    {
                        LogUtil.LogPerf($"Path={path}, GetSubFileFolderList, Cost={ts.TotalMilliseconds}ms");
                    }

                    dt = DateTime.Now;
                    foreach (ObjItem subItem in subObjList)
                    {
                        string curPath = "";
                        // Joining avoids a double slash at the root: "/" with child "a" gives
                        // "/a", while "/docs" with "a" gives "/docs/a".
                        if (path == "/")
                            curPath = path + subItem.ObjName;
                        else
                            curPath = path + "/" + subItem.ObjName;

                        // Folder hrefs get a trailing slash and file hrefs do not.
                        if (subItem.ObjType == (int)ObjectType.FTP_FOLDER)
                            prop.Append(OutputWebdavFolder(subItem, GetFullPath(curPath) + "/"));
                        else
                            prop.Append(OutputWebdavFile(subItem, GetFullPath(curPath), false));

                        // Each child path is checked against the length limits as it is listed;
                        // offending entries are still included in the response.
                        this.CheckPathLengthExceedsLimit(curPath, path, subItem.ObjName, srchost, subItem.ObjType == (int)ObjectType.FTP_FOLDER);

                    }
                    ts = DateTime.Now.Subtract(dt);
                    if (ts.TotalMilliseconds > 2000)
                    {
                        LogUtil.LogPerf($"Path={path}, StringBuilder, Cost={ts.TotalMilliseconds}ms");
                    }

                }


            }

            string endstr = "</D:multistatus>";
            prop.Append(endstr);
            // Runs whenever the target was found, but sends nothing unless some name or path has
            // been recorded; the requested path goes in as MapPath, with an empty name.
            SendLongPathMessage(path, "", srchost, windowsSSID);
            return prop;
        }

        /// <summary>
        /// Sends one LongPathMessage carrying every recorded name and path to the session
        /// identified by windowsSSID; when both lists are empty it does nothing.
        /// </summary>
        public void SendLongPathMessage(string path, string name, string srchost, string windowsSSID, bool bFolder = false)
        {
            if (this.namesExceedingLimit.Count > 0 || this.pathsExceedingLimit.Count > 0)
            {
                LongPathMessage msg = new LongPathMessage();
                msg.MapPath = path;
                msg.Name = name;
                msg.IsFolder = bFolder;
                msg.HostWithPort = srchost;
                msg.NameList.AddRange(this.namesExceedingLimit);
                msg.PathList.AddRange(this.pathsExceedingLimit);
                LogUtil.LogInfo($"Long path message: {path}, {srchost}, {name}, {bFolder}");
                NotifyManager.Instance.SendAsyncWithSSID(windowsSSID, msg);
            }
        }
        /// <summary>
        /// Records name and path together when IsPathLengthExceedingLimit reports the path too
        /// long; files and folders are recorded the same way and differ only in the logged text.
        /// </summary>
        public void CheckPathLengthExceedsLimit(string path, string parentPath, string name, string srchost, bool bFolder)
        {
            if (IsPathLengthExceedingLimit(path, name, srchost, bFolder))
            {
                if (bFolder)
                {
                    this.namesExceedingLimit.Add(name);
                    this.pathsExceedingLimit.Add(path);
                    LogUtil.LogInfo($"[PROPFIND] - The folder path length has reached the operating system limit of 260: {path}, {srchost}, {name}, {bFolder}");
                }
                else
                {
                    this.namesExceedingLimit.Add(name);
                    this.pathsExceedingLimit.Add(path);
                    LogUtil.LogInfo($"[PROPFIND] - The file path length has reached the operating system limit of 262: {path}, {srchost}, {name}, {bFolder}");
                }
            }
        }


        /// <summary>
        /// Compares the bare name length with 248 for folders and 260 otherwise. A folder name of
        /// 250 characters is therefore reported, while a file name of 250 is not. A null or empty
        /// name returns false.
        /// </summary>
        public bool IsNameLengthExceedingLimit(string name, bool bFolder = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            var lengthFile = 260;
            var lengthFolder = 248; //sync client condition 248
            if (bFolder && name.Length > lengthFolder)
            {
                return true;
            }
            else if (name.Length > lengthFile)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds 2 to the path length and compares the sum with 260 for folders and 262 for files. A
        /// path of 259 characters gives 261, which is over the folder limit but within the file
        /// limit. An empty path or empty srchost returns false without checking, and any exception
        /// is logged and also gives false.
        /// </summary>
        public bool IsPathLengthExceedingLimit(string path, string name, string srchost, bool bFolder = false)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(srchost))
            {
                return false;
            }
            try
            {
                //MAX_PATH = 260
                int numURI = 2;
                var lengthFile = 262;
                var lengthFolder = 260;
                int pathlength = path.Length + numURI;

                if (bFolder)
                {
                    if (pathlength > lengthFolder)
                    {
                        return true;
                    }

                }
                else
                {
                    if (pathlength > lengthFile)
                    {
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds one response element for a file; which properties it contains depends on the ret
        /// flags set in Process and on SystemUtil.isMacOS.
        /// </summary>
        public StringBuilder OutputWebdavFile(ObjItem file, string fileURL, bool returnLockInfo)
        {
            // The lock fetched here drives both the read-only marking and the lockdiscovery
            // element below, and each is used only when the lock is present and not expired.
            LockInfo fileLock = null;
            //Only PROPFIND folo will return token information;
            fileLock = storageProvider.GetLock(file.ObjPath, this.lockdiscovery);
            bool isConvertAI = false;
            string extension = System.IO.Path.GetExtension(file.ObjPath);
            // For .ai files in any case, Win32CreationTime reports the modify time instead of the
            // creation time.
            if (!string.IsNullOrEmpty(extension) &&
                string.Compare(extension, ".ai", true) == 0)
            {
                isConvertAI = true;
            }
            // The encoded URL is kept so that the lockroot href below matches the response href
            // exactly.
            var _fileURL = Utility.EncodingURLPath(fileURL);
            StringBuilder prop = new StringBuilder();
            prop.Append("<D:response><D:href>");
            prop.Append(_fileURL);
            prop.Append("</D:href><D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>");

            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:Win32CreationTime>");
               
                if (isConvertAI)
                {
                    prop.Append(Utility.GetGMTDateString(file.ModifyTime));
                }
                else
                {
                    prop.Append(Utility.GetGMTDateString(file.CreateTime));
                }
                prop.Append("</D:Win32CreationTime>");

                prop.Append("<D:Win32LastAccessTime>");
                // Win32LastAccessTime always reports the moment the response is built, not a
                // stored value.
                DateTime dtGMT = DateTime.Now;
                prop.Append(Utility.GetGMTDateString(DateTime.Now));
                prop.Append("</D:Win32LastAccessTime>");

                prop.Append("<D:Win32LastModifiedTime>");
                prop.Append(Utility.GetGMTDateString(file.ModifyTime));
                prop.Append("</D:Win32LastModifiedTime>");

                // The value 00000001 is the Windows read-only attribute. It is emitted when
                // permission is at or below ReadOnlyNotAllowToRead, or when another user holds a
                // live lock on a lockable file.
                var verifystring = "<D:Win32FileAttributes>00000001</D:Win32FileAttributes>";


                if (file.Permission <= (double)FilePermissions.ReadOnlyNotAllowToRead)
                {
                    prop.Append(verifystring);
                }
                else
                {
                    // A lock marks the file read-only only for .dwg files or extensions that
                    // AllowToLockFile accepts, and only when the requesting user's name is known
                    // and differs from the lock owner, ignoring case. If no user name is found, no
                    // attribute is added.
                    if (fileLock != null && !fileLock.IsExpired)
                    {
                        string curExtension = System.IO.Path.GetExtension(file.ObjName);
                        if (file.ObjName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
                            Utility.AllowToLockFile(curExtension, _request.GetConstructDataSet(_request.WindowsSSID))
                            )
                        {
                            // The user name is looked up by ReqUserID, separately from the dataset
                            // fetched by WindowsSSID for the extension check.
                            ConstructDataSet dataset = ConstructDataSet.GetDataSetByCustomerID(_request.ReqUserID);
                            String currentOwner = "";
                            if (dataset != null && dataset.Customer != null)
                            {
                                currentOwner = dataset.Customer.Username;
                            }

                            if (!String.IsNullOrEmpty(currentOwner) &&
                                String.Compare(currentOwner, fileLock.LockOwner, true) != 0)
                            {
                                LogUtil.LogInfo("PROPFIND add read only, currrent user name:" + currentOwner + ", lock owner:" + fileLock.LockOwner);
                                prop.Append(verifystring);
                            }

                            
                        }       
                        
                    }
                }
            }

            if (this.retContentLength)
            {
                prop.Append("<D:getcontentlength b:dt=\"int\">");
                prop.Append(file.ObjSize);
                prop.Append("</D:getcontentlength>");
            }
            if (this.retCreationDate)
            {
                prop.Append("<D:creationdate b:dt=\"dateTime.tz\">");

               prop.Append(RFCDateTime(file.CreateTime));
                prop.Append("</D:creationdate>");
            }
            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:displayname>");
                prop.Append(Utility.EncodingXMLContent(file.ObjName));
                prop.Append("</D:displayname>");
            }


            if (this.retEtag)
            {
                prop.Append("<D:getetag>");
                // The file etag is the quoted UTC tick count of ModifyTime, so it changes whenever
                // the modification time changes.
                prop.Append($"\"{file.ModifyTime.ToUniversalTime().Ticks}\"");
                prop.Append("</D:getetag>");
            }

            if (this.retLastmodified)
            {
                prop.Append("<D:getlastmodified>");
                prop.Append(Utility.GetGMTDateString(file.ModifyTime));
                prop.Append("</D:getlastmodified>");
            }

            if (this.retResType)
            {
                prop.Append("<D:resourcetype/>");
            }

            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry><D:lockentry><D:lockscope><D:shared/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>");
                // ishidden is "1" or "0" according to Utility.IsSystemFile on the file path, while
                // iscollection is always 0 for files.
                prop.Append("<D:ishidden b:dt=\"boolean\">" +
                    this.IsSystemFile(file.ObjPath) +
                    "</D:ishidden><D:iscollection b:dt=\"boolean\">0</D:iscollection>");

                if (fileLock != null && !fileLock.IsExpired)
                {
                    //Add lock info - discoverlock
                    //locktype: Transaction, Write
                    //lockscope: Shared, Exclusive
                    prop.Append("<D:lockdiscovery><D:activelock><D:locktype><D:" + fileLock.LockTypeFullName + "/></D:locktype><D:lockscope><D:" + fileLock.LockScopeFullName + "/></D:lockscope><D:depth>" + "0");

                    // The active lock is reported with depth 0, its owner as an href,
                    // ExpirationInSecond as a Second-N timeout, and its token under the
                    // opaquelocktoken: scheme.
                    prop.Append("</D:depth>" + "<D:owner><D:href>" + fileLock.LockOwner);

                    prop.Append("</D:href></D:owner><D:timeout>Second-" + fileLock.ExpirationInSecond.ToString());
                    prop.Append("</D:timeout><D:locktoken><D:href>opaquelocktoken:" + fileLock.LockToken);
                    prop.Append("</D:href></D:locktoken><D:lockroot><D:href>");
                    prop.Append(_fileURL);
                    prop.Append("</D:href></D:lockroot></D:activelock></D:lockdiscovery>");
                    
                }
            }



            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:getcontenttype>");
                prop.Append("application/x-msdownload");
                prop.Append("</D:getcontenttype>");
            }
            
                prop.Append("</D:prop></D:propstat></D:response>");
       

            

            return prop;
        
            
        }
        /// <summary>
        /// Builds one response element for a folder, used both for the requested folder and for
        /// each child folder; no lock lookup is made here.
        /// </summary>
        public StringBuilder OutputWebdavFolder(ObjItem objItem, string folderURL)
        {
            StringBuilder prop = new StringBuilder();
            prop.Append("<D:response><D:href>");
            prop.Append(Utility.EncodingURLPath(folderURL));
            prop.Append("</D:href><D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>");

            if (this.retContentLength)
            {
                prop.Append("<D:getcontentlength b:dt=\"int\">");
                // Folders always report a content length of 0.
                prop.Append("0");
                prop.Append("</D:getcontentlength>");
            }

            if (this.retCreationDate)
            {
                prop.Append("<D:creationdate b:dt=\"dateTime.tz\">");
                prop.Append(RFCDateTime(objItem.CreateTime));
                prop.Append("</D:creationdate>");
            }
            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:displayname>");
                prop.Append(Utility.EncodingXMLContent(objItem.ObjName));
                prop.Append("</D:displayname>");
            }




            if (this.retEtag)
            {
                prop.Append("<D:getetag>");

                // The etag starts as a quote, the modify-time ticks, GetStableHashCode of the name
                // and a closing quote; its first characters are then overwritten by a quote and a
                // prefix number. With ObjID 42 the prefix is three characters long, so the result
                // is that prefix followed by temp from index 3, which replaces the first two tick
                // digits with 42.
                string temp = "\"" + objItem.ModifyTime.Ticks.ToString() + objItem.ObjName.GetStableHashCode().ToString() + "\"";
                string prefix;
                if (objItem.ObjID > 0)
                    prefix = "\"" + objItem.ObjID.ToString();
                else
                {
                    // Without a positive ObjID the prefix is a random number below 100000, so such
                    // a folder's etag can differ on each request.
                    Random rand = new Random();
                    int ramdom = rand.Next(100000);
                    prefix = "\"" + ramdom.ToString();
                }

                string result = prefix + temp.Substring(prefix.Length);
                prop.Append(result);
                prop.Append("</D:getetag>");
            }


            if (!SystemUtil.isMacOS)
            {
                // Folders get the read-only attribute from permissions alone; locks play no part
                // here.
                if (objItem.Permission <= (double)FilePermissions.ReadOnlyNotAllowToRead)
                {
                    prop.Append("<D:Win32FileAttributes>00000001</D:Win32FileAttributes>");
                }
            }
            if (this.retLastmodified)
            {
                prop.Append("<D:getlastmodified b:dt=\"dateTime.rfc1123\">");
                // Here getlastmodified uses the .NET "r" (RFC 1123) pattern on the UTC time and
                // carries a b:dt type attribute.
                prop.Append(objItem.ModifyTime.ToUniversalTime().ToString("r"));
                prop.Append("</D:getlastmodified>");
            }

            if (this.retResType)
            {
                prop.Append("<D:resourcetype>");
                prop.Append("<D:collection/>");
                prop.Append("</D:resourcetype>");
            }

            //lockdiscovery Web Folders does execute a LOCK/UNLOCK operation when saving MS-Office files

            if (!SystemUtil.isMacOS)
            {
                prop.Append("<D:supportedlock/>");
                prop.Append("<D:ishidden b:dt=\"boolean\">");
                prop.Append("0");
                prop.Append("</D:ishidden>");
                prop.Append("<D:iscollection b:dt=\"boolean\">");
                prop.Append("1");
                prop.Append("</D:iscollection>");
                prop.Append("<D:getcontenttype>");
                prop.Append("application/octet-stream");
                prop.Append("</D:getcontenttype>");

                prop.Append("<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry><D:lockentry><D:lockscope><D:shared/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>");
            }

            prop.Append("</D:prop></D:propstat>");

            prop.Append("</D:response>");

            return prop;
        }

        /// <summary>
        /// Formats with the sortable "s" pattern in UTC plus a trailing Z, giving
        /// yyyy-MM-ddTHH:mm:ssZ for creationdate values.
        /// </summary>
        String RFCDateTime(DateTime dtLocal)
        {
            return dtLocal.ToUniversalTime().ToString("s") + "Z";
        }
        /// <summary>
        /// Returns the text "1" or "0" so it can be inserted directly as a boolean property value.
        /// </summary>
        String IsSystemFile(string requestPath)
        {
            if (Utility.IsSystemFile(requestPath))
            {
                return "1";
            }
            return "0";
        }

    }
}
