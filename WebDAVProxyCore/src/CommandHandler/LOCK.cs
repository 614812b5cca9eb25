/*
 * Handles a WebDAV LOCK request for one path. A request whose If header carries a lock token is
 * sent to RefreshLock; any other request first compares the client's last-modified cookie with the
 * cloud file's modify time and answers 409 on a mismatch. It then builds a LockInfo from the XML
 * body and the Timeout header and asks the storage provider for the lock. The outcome is written
 * back as 200 with the lock XML and a Lock-Token header, 423 with an error XML, or 404. The
 * lastPerfTime field is shared by all LogPerf calls on the same handler instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;

using DataContract.Command;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class LOCK : CommandHandlerBase
    {
        /// <summary>
        /// Checkpoint for LogPerf: each call measures from here to now and then moves the
        /// checkpoint forward, so every interval covers only the step since the previous call.
        /// </summary>
        private DateTime lastPerfTime = DateTime.Now;
     



        protected override void Process()
        {
            string absPath = this._request.RequestPath;

            // The token test lowercases the header first, so "(<opaquelocktoken:abc>)" and
            // "(<urn:uuid:abc>)" both take the refresh path and skip every later step.
            if (_request.Headers.ContainsKey("If"))
            {
                string lockInfoStr = this._request.Headers["If"];
                // A present but null header value becomes empty so that ToLower cannot throw.
                if (lockInfoStr == null)
                    lockInfoStr = "";

                if (lockInfoStr.ToLower().IndexOf("opaquelocktoken") >= 0 || lockInfoStr.ToLower().IndexOf("uuid") >= 0)
                {
                    RefreshLock();
                    return;
                }
            }
            LogUtil.LogInfo("LOCK " + absPath);
            try
            {
                // When the item is not found, the whole conflict check is skipped and the request
                // goes straight on to parsing and locking.
                ObjItem item = storageProvider.GetInfoWithCache(absPath);
                LogPerf("file=" + absPath + ", getInfo");
                if (item != null)
                {
                    if (Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(absPath), _request.GetConstructDataSet(_request.WindowsSSID)))
                    {
                        // checkWithClientTime set to true means the cookie comparison is skipped.
                        // allowToCheck selects the stricter comparison that is used when another
                        // user holds the lock.
                        bool checkWithClientTime = false;
                        bool allowToCheck = false;
                        string cloudPath = this.storageProvider.GetCloudPath(absPath);
                        long userId = _request.ReqUserID;
                        LockFileInfo lockFileInfo = LockCloudFileDBHelper.Instance.GetLockListWithPath(cloudPath, userId);
                        if (lockFileInfo != null)
                        {
                            ConstructDataSet constructDataSet = ConstructDataSet.GetDataSetByWinSSID(_request.WindowsSSID);
                            string userName = string.Empty;
                            if ((constructDataSet != null) && (constructDataSet.Customer != null))
                            {
                                userName = constructDataSet.Customer.Username;
                            }
                            // Case-insensitive match: a lock held by the current user skips the
                            // check, and a lock held by anyone else turns on the strict
                            // comparison.
                            if (string.Compare(userName, lockFileInfo.LockBy, true) == 0)
                            {
                                checkWithClientTime = true;
                            }
                            else
                            {
                                allowToCheck = true;
                            }
                        }
                        // A path that is currently open for IO also skips the check, whoever holds
                        // the database lock.
                        if (LockManager.FindLockOpeningIO(cloudPath))
                        {
                            checkWithClientTime = true;
                        }
                        if (!checkWithClientTime)
                        {
                            LogUtil.LogInfo("LOCK " + absPath + ", check cookie: last modified");

                            // With no cookie, or an empty one, nothing is compared and the lock
                            // proceeds.
                            string lastModifyCheckString = this._request.GetCookieValue(LastModifiedCookie);
                            LogUtil.LogInfo("LOCK " + absPath + ", check cookie: last modified, cloud time:" + item.ModifyTime.ToString());
                            if (!string.IsNullOrEmpty(lastModifyCheckString))
                            {
                                DateTime dt = StringUtil.UTCStringFullToDate(lastModifyCheckString);
                                LogUtil.LogInfo($"LOCK {absPath}, check cookie: last modified, cloud time:{item.ModifyTime.ToString()}, local time:{dt.ToString()},  synctatus:{item.SyncStatus}");

                                // A cookie date that is not after 1 January 2003 is only logged,
                                // and no conflict is raised from it.
                                if (dt > new DateTime(2003, 1, 1))
                                {
                                    TimeSpan ts = dt - item.ModifyTime;

                                    int result = Utility.CompareTimeIgnoreMilliseconds(dt, item.ModifyTime);
                                    // Strict case: any nonzero result from
                                    // CompareTimeIgnoreMilliseconds is a conflict. Otherwise the
                                    // times must differ by at least 10 seconds either way; a
                                    // cookie of 10:00:05 against a cloud time of 10:00:12 gives 7
                                    // s and passes, while 10:00:00 against 10:00:15 gives 15 s and
                                    // returns 409.
                                    if ((allowToCheck && result != 0) || (!allowToCheck && Math.Abs(ts.TotalSeconds) >= 10.0))
                                    {
                                        string msg = $"The cloud file \"{item.ObjName}\" has been modified. The cloud file modify time: {item.ModifyTime}. The local file modify time: {dt}";
                                        LogUtil.LogInfo(msg);
                                        string t1 = absPath + "|" + _request.SrcHost;
                                        string t2 = item.ModifyTime.ToString() + "|" + dt.ToString();
                                        // The notification packs "path|host" and
                                        // "cloudTime|localTime" as pipe-joined strings, and uses a
                                        // fresh GUID for each conflict.
                                        NotifyManager.Instance.SendNotification(TransferAction.CloudFileChanged, 100, Utility.GetGUIDString(), t1, t2, _request.WindowsSSID);
                                        this._response.HttpStatusCode = 409;
                                        this._response.HttpStatusDescription = msg;
                                        this._response.AddHeader("Content-Type", "text/xml");
                                        // The length counts the UTF-8 bytes of the message rather
                                        // than its characters.
                                        this._response.AddHeader("Content-Length", Encoding.UTF8.GetByteCount(msg).ToString());
                                        this._response.OutputHeader("");
                                        this._response.Send(msg);
                                        return;
                                    }
                                }
                                else
                                {
                                    LogUtil.LogInfo("LOCK " + absPath + ", check cookie: last modified, local time:" + dt.ToString());
                                }
                            }

                        }

                    }
                }
            }
            catch (Exception)
            {
                // An exception anywhere in the conflict check returns at once, so no lock is taken
                // and no response is written here.
                return;
            }



            XmlNode lockInfoNode = null;
            string type = null;
            string scope = null;


            LockInfo lkInfo = new LockInfo();

            // An empty body leaves lkInfo with its defaults and the owner empty, and only the
            // Timeout header adds to it.
            string requestBody = this._request.ReadWholeBodyContent();
            LogPerf("file="+ absPath + ", requestContent");
            string owner = "";
            if (!string.IsNullOrEmpty(requestBody))
            {
                XmlDocument doc = new XmlDocument();
                // This parse sits outside the try block, so malformed XML throws to the caller.
                doc.LoadXml(requestBody);

                // Lookups match by the namespace URI "DAV:" rather than by prefix, so any prefix
                // the client picks works; only the first match of each element is used.
                XmlNodeList lockInfoNodes = doc.GetElementsByTagName("lockinfo", "DAV:");
                if (lockInfoNodes != null && lockInfoNodes.Count > 0)
                {
                    lockInfoNode = lockInfoNodes.Item(0);
                }

                XmlNodeList lockScopeNodes = doc.GetElementsByTagName("lockscope", "DAV:");
                if (lockScopeNodes != null && lockScopeNodes.Count > 0)
                {
                    // The scope is the local name of the first child, lowercased; for example
                    // <D:exclusive/> gives "exclusive".
                    scope = lockScopeNodes.Item(0).FirstChild.LocalName; ;
                    scope = scope.ToLower();
                    lkInfo.LockScope = scope;
                }

                XmlNodeList lockTypeNodes = doc.GetElementsByTagName("locktype", "DAV:");
                if (lockTypeNodes != null && lockTypeNodes.Count > 0)
                {
                    type = lockTypeNodes.Item(0).FirstChild.LocalName; ;
                    type = type.ToLower();
                    lkInfo.LockType = type;
                }
                XmlNodeList ownerNodes = doc.GetElementsByTagName("owner", "DAV:");
                if (ownerNodes != null && ownerNodes.Count > 0)
                {
                    // InnerText flattens nested markup, so <D:owner><D:href>x</D:href></D:owner>
                    // yields "x".
                    owner = ownerNodes.Item(0).InnerText.Trim();
                    lkInfo.LockOwner = owner;
                }


                string token = Guid.NewGuid().ToString("B");
                token = token.Trim(new char[] { '{', '}' });
            }

            string timeInfo = _request.ReadHeadValue("Timeout");
            // The header must split on '-' into exactly two parts: "Second-3600" sets 3600, while
            // "Infinite" yields one part and leaves the expiration at its default.
            string[] ary = StringUtil.StrToStrArray(timeInfo, '-');
            int seconds = 0;
            if (ary != null && ary.Length == 2)
            {
                seconds = StringUtil.StrToInt(ary[1]);
                lkInfo.ExpirationInSecond = seconds;
            }
            LogPerf("file=" + absPath + ", Parse");
            LockResult lk = this.storageProvider.Lock(absPath, lkInfo);
            LogPerf("file=" + absPath + ", Lock");
            // Three outcomes: success gives 200. A failure that carries the existing lock gives
            // 423, with that lock's owner in the status text. A failure with no lock information
            // gives 404.
            if (lk.Result)
            {
                this.OutputLock(lk.LockInfo);
            }
            else if (lk.LockInfo != null)
            {
                StringBuilder xml = this.ConstructLockedResponse(lk.LockInfo, this._request.RequestPath);
                this._response.HttpStatusCode = 423;
                this._response.HttpStatusDescription = "Locked-" + lk.LockInfo.LockOwner;
                this._response.AddHeader("Content-Type", "text/xml");
                this._response.AddHeader("Content-Length", xml.Length.ToString());
                this._response.OutputHeader("");
                this._response.Send(xml.ToString());
            }
            else
            {
                this._response.Output404();
            }
        }
        private void LogPerf(string msg)
        {
            // Only the elapsed milliseconds are computed; msg is not written anywhere by this
            // method.
            TimeSpan ts1 = DateTime.Now.Subtract(lastPerfTime);
            double ms1 = ts1.TotalMilliseconds;
            lastPerfTime = DateTime.Now;
        }
        /// <summary>
        /// Sends 200 with the lockdiscovery body. The same token appears in the Lock-Token header,
        /// wrapped as &lt;opaquelocktoken:token&gt;, and in the body.
        /// </summary>
        private void OutputLock(LockInfo lkInfo)
        {
            StringBuilder xml = this.ConstructLockResponse(lkInfo, this._request.RequestPath);
            this._response.HttpStatusCode = 200;
            this._response.HttpStatusDescription = "OK";
            this._response.AddHeader("Content-Type", "text/xml");
            this._response.AddHeader("Lock-Token", "<opaquelocktoken:" + lkInfo.LockToken + ">");
            // The body is encoded to bytes once, so Content-Length and the bytes that are sent
            // match exactly.
            byte[] bytesTmp = Encoding.UTF8.GetBytes(xml.ToString());
            this._response.AddHeader("Content-Length", bytesTmp.Length.ToString());
            this._response.OutputHeader("");
            this._response.Send(bytesTmp, 0, bytesTmp.Length);
        }

        /// <summary>
        /// Builds the lockdiscovery XML by string concatenation. Depth is always 0, and the
        /// lockroot comes from the current request path. An expiration of 3600 produces
        /// &lt;D:timeout&gt;Second-3600&lt;/D:timeout&gt;.
        /// </summary>
        private StringBuilder ConstructLockResponse(LockInfo lkInfo, string absUrl)
        {
            /*

              <?xml version="1.0" encoding="utf-8" ?>
              <D:prop xmlns:D="DAV:">
                <D:lockdiscovery>
                  <D:activelock>
                    <D:locktype><D:write/></D:locktype>
                    <D:lockscope><D:exclusive/></D:lockscope>
                    <D:owner>
                      <D:href>owner</D:href>
                    </D:owner>
                    <D:depth>0</D:depth>
                    <D:timeout>Second-604800</D:timeout>
                    <D:locktoken>
                      <D:href>opaquelocktoken:e71d4fae-5dec-22df-fea5-00a0c91e6be4</D:href>
                    </D:locktoken>
                    <D:lockroot>
                      <D:href>http://example.com/workspace/webdav/proposal.doc</D:href>
                    </D:lockroot>
                  </D:activelock>
                </D:lockdiscovery>
              </D:prop>
            */


            StringBuilder strXml = new StringBuilder();
            strXml.Append(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
            strXml.Append("<D:prop xmlns:D=" + "\"" + "DAV:" + "\"" + ">");
            strXml.Append("<D:lockdiscovery>");
            strXml.Append("<D:activelock>");
            // Element names come from the FullName properties, not from the lowercased LockType
            // and LockScope strings that were parsed from the request.
            strXml.Append("<D:locktype>" + "<D:" + lkInfo.LockTypeFullName + "/>" + "</D:locktype>");
            strXml.Append("<D:lockscope>" + "<D:" + lkInfo.LockScopeFullName + "/>" + "</D:lockscope>");
            strXml.Append("<D:owner>" + "<D:href>" + lkInfo.LockOwner + "</D:href>" + "</D:owner>");
            strXml.Append("<D:depth>0</D:depth>");
            strXml.Append("<D:timeout>Second-" + lkInfo.ExpirationInSecond.ToString() + "</D:timeout>");
            strXml.Append("<D:locktoken>");
            strXml.Append("<D:href>");
            strXml.Append("opaquelocktoken:" + lkInfo.LockToken);
            strXml.Append("</D:href>");
            strXml.Append("</D:locktoken>");
            strXml.Append("<D:lockroot>" + "<D:href>" + Utility.EncodingURLPath(GetFullPath(this._request.RequestPath))
                + "</D:href></D:lockroot>");
            strXml.Append("</D:activelock>");
            strXml.Append("</D:lockdiscovery>");
            strXml.Append("</D:prop>");

            return strXml;
        }

        /// <summary>
        /// Builds the 423 body: a DAV error whose lock-token-submitted href is the encoded full
        /// path of the request.
        /// </summary>
        private StringBuilder ConstructLockedResponse(LockInfo lkInfo, string absUrl)
        {
            /*

            <?xml version="1.0" encoding="utf-8"?>
            <D:error xmlns:D="DAV:">
              <D:lock-token-submitted>
              <D:href>/locked.collection/member1.doc</D:href>
              </D:lock-token-submitted>
            </D:error>
            */


            StringBuilder strXml = new StringBuilder();
            strXml.Append(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
            strXml.Append("<D:error xmlns:D=" + "\"" + "DAV:" + "\"" + ">");
            strXml.Append("<D:lock-token-submitted>");
            strXml.Append($"<D:href>{Utility.EncodingURLPath(GetFullPath(this._request.RequestPath))}</D:href>");
            strXml.Append("</D:lock-token-submitted>");
            strXml.Append("</D:error>");

            return strXml;
        }
        /// <summary>
        /// refresh lock
        /// </summary>
        private void RefreshLock()
        {
            int lockExpiresInSeconds;
            string timeInfo = this._request.ReadHeadValue("Timeout");
            timeInfo = timeInfo.ToLower();
            // Keeps the text after "second-", so "Second-3600" becomes "3600"; a header without
            // that prefix is passed whole to StrToInt.
            int i = timeInfo.IndexOf("second-");
            if (i >= 0)
            {
                timeInfo = timeInfo.Substring(i + 7);
            }
            lockExpiresInSeconds = StringUtil.StrToInt(timeInfo);
            // Values of zero or below, or over 14400, are replaced with 14400; "Second-86400"
            // therefore refreshes for 14400 seconds.
            if (lockExpiresInSeconds <= 0 || lockExpiresInSeconds > 14400)
            {
                lockExpiresInSeconds = 14400;
            }

            // Normalizes the If header to a bare token. "(<opaquelocktoken:ABC-1>)" becomes
            // "abc-1", since the whole string is lowercased and Trim removes only outer brackets
            // and parentheses.
            string lockInfoStr = this._request.Headers["If"] != null ? this._request.Headers["If"] : "";
            lockInfoStr = lockInfoStr.ToLower();
            lockInfoStr = lockInfoStr.Replace("opaquelocktoken:", "");
            lockInfoStr = lockInfoStr.Replace("urn:", "");
            lockInfoStr = lockInfoStr.Replace("uuid:", "");
            lockInfoStr = lockInfoStr.Trim(new char[] { '(', ')', '<', '>' });

            LockResult lockResult = null; ;

            // An empty token skips the refresh and falls through to taking a new lock.
            if (lockInfoStr != null && lockInfoStr != "")
            {
                lockResult = this.storageProvider.RefreshLock(this._request.RequestPath, lockExpiresInSeconds, lockInfoStr);
            }

            // A refresh that fails falls back to a new lock that sets only the expiration, so an
            // unknown token can still end in a successful lock.
            if (lockResult == null || !lockResult.Result)
            {
                LockInfo tmpLockInfo = new LockInfo();
                tmpLockInfo.ExpirationInSecond = lockExpiresInSeconds;
                lockResult = this.storageProvider.Lock(this._request.RequestPath, tmpLockInfo);
            }

            if (lockResult == null || !lockResult.Result)
            {
                // 412 is sent only when both the refresh and the fallback lock fail.
                _response.Output412("Cannot refresh the lock as it does not exist");
                return;
            }
            else
            {
                this.OutputLock(lockResult.LockInfo);
                return;
            }
        }
    }
}
