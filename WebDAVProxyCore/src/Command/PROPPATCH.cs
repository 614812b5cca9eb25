/*
 * Handles a WebDAV PROPPATCH in one of two ways. For ordinary resources it relays the request to
 * the remote server and then drops the cached PROPFIND data. For system files it works on the
 * local cache file from SysFileCache. It parses the request XML and applies creation time,
 * last-write time and the hidden flag from the first DAV:set block to that file. It reports set
 * properties under a 200 status and properties in the first DAV:remove block under 403, then
 * writes the 207 multistatus reply itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using WebDAVProxyCore.Util;
using TALRORO.Common;
using WebDAVProxyCore.Exceptions;
using System.Security.Cryptography;
using TALRORO.Common.Util.LongFile;

namespace WebDAVProxyCore.Command
{
    public class PROPPATCH :CommandBase
    {
        /// <summary>
        /// The PROPFIND cache is cleared only after the relay, so the next listing fetches the
        /// changed properties instead of the values cached before this request.
        /// </summary>
        protected override void Process()
        {
            this.RelayRequest(false);
            _reqCache.ClearFileOrFolderPROPFINDCache();
        }

        protected override void ProcessSystemFile()
        {
            SysFileCache cache = new SysFileCache(_reqCache);
            FileInfo fi = cache.GetCacheFile();
            string path = null;
            StringBuilder xmlBuf = new StringBuilder();
            #region
            // When the cache file does not exist, the body is never read and the reply is a 207
            // holding only the href, with no propstat elements.
            if (fi.Exists)
            {
                path = fi.FullName;
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                string requestBody = this._request.ReadWholeBodyContent();
                if (!string.IsNullOrEmpty(requestBody))
                {
                    doc.LoadXml(requestBody);
                    // Only the first DAV:set element is used, and only when its first child node
                    // is named prop; every sibling of that prop's first child is then walked in
                    // order.
                    System.Xml.XmlNodeList setNodes = doc.GetElementsByTagName("set", "DAV:");
                    if (setNodes != null && setNodes.Count > 0)
                    {
                        System.Xml.XmlNode setNode = setNodes.Item(0);
                        System.Xml.XmlNode setChild = setNode.FirstChild;
                        if (string.Compare(setChild.LocalName, "prop", true) == 0)
                        {
                            System.Xml.XmlNode propNode = setChild.FirstChild;
                            // notSpecified is DateTime's default value, the minimum date, so a
                            // parsed time is applied only when it is later than that and a minimum
                            // date leaves the timestamp unchanged.
                            DateTime notSpecified = new DateTime();
                            xmlBuf.Append("<a:propstat>");
                            xmlBuf.Append("<a:status>HTTP/1.1 200 OK</a:status>");
                            xmlBuf.Append("<a:prop>");
                            bool hidden = false;
                            DateTime creationTime = notSpecified;
                            DateTime modifiedTime = notSpecified;
                            while (propNode != null)
                            {
                                // Each property gets its own try block, so a parse or file error
                                // on one is logged and the loop continues. Because of the finally,
                                // every property is listed under the 200 propstat, including
                                // unrecognised ones and ones whose update threw.
                                try
                                {
                                    if (string.Compare("Win32CreationTime", propNode.LocalName, true) == 0)
                                    {
                                        string time = propNode.InnerXml.Trim();
                                        creationTime = DateTime.Parse(time);
                                        if (creationTime > notSpecified)
                                        {
                                            System.IO.File.SetCreationTimeUtc(path, creationTime);
                                        }
                                    }
                                    else if (string.Compare("Win32LastModifiedTime", propNode.LocalName, true) == 0)
                                    {
                                        string time = propNode.InnerXml.Trim();
                                        modifiedTime = DateTime.Parse(time);
                                        if (modifiedTime > notSpecified)
                                        {
                                            System.IO.File.SetLastWriteTimeUtc(path, modifiedTime);
                                        }
                                    }
                                    else if (string.Compare("Win32FileAttributes", propNode.LocalName, true) == 0)
                                    {
                                        string att = propNode.InnerXml.Trim();
                                        // The value is read as hex, with the 0x prefix added when
                                        // absent, which Convert.ToInt32 with base 16 accepts. For
                                        // example "22" becomes 0x22 = 34, and 34 & 2 = 2, so the
                                        // file is hidden; "20" gives 32 & 2 = 0, so it is not.
                                        if (!att.StartsWith("0x"))
                                        {
                                            att = "0x" + att;
                                        }
                                        int hexAttributes = Convert.ToInt32(att, 16);
                                        hidden = (hexAttributes & 2) == 2;//FileAttributes.hiden
                                        // Only the Hidden bit is changed; the file keeps its
                                        // current attributes and any other bits in the request are
                                        // ignored.
                                        FileAttributes current = System.IO.File.GetAttributes(path);
                                        System.IO.File.SetAttributes(path, hidden ? (current | FileAttributes.Hidden) : (current & ~FileAttributes.Hidden));
                                    }
                                }
                                catch (Exception ioe)
                                {
                                    LogUtil.LogError("WebDAV--PROPPATCH--" + ioe.Message + " " + ioe.StackTrace);
                                }
                                finally
                                {
                                    xmlBuf.Append("<b:" + propNode.LocalName + "/>");
                                    propNode = propNode.NextSibling;
                                }
                            }
                            xmlBuf.Append("</a:prop></a:propstat>");
                        }
                    }
                    // Properties under the first DAV:remove/prop each get their own propstat with
                    // 403, and nothing on the file is changed.
                    System.Xml.XmlNodeList removeNodes = doc.GetElementsByTagName("remove", "DAV:");
                    if (removeNodes != null && removeNodes.Count > 0)
                    {
                        System.Xml.XmlNode removeNode = removeNodes.Item(0);
                        System.Xml.XmlNode removeChild = removeNode.FirstChild;
                        if (string.Compare(removeChild.LocalName, "prop", true) == 0)
                        {
                            System.Xml.XmlNode propNode2 = removeChild.FirstChild;
                            while (propNode2 != null)
                            {
                                xmlBuf.Append("<a:propstat><a:prop><b:" + propNode2.LocalName + "/></a:prop><a:status>HTTP/1.1 403 Not Allowed</a:status></a:propstat>");
                                propNode2 = propNode2.NextSibling;
                            }
                        }
                    }
                }
            }
            #endregion
            StringBuilder content = new StringBuilder();
            content.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            content.Append("<a:multistatus xmlns:a=\"DAV:\" xmlns:b=\"urn:schemas-microsoft-com:\"><a:response>");
            // The href uses the http scheme, the customer domain and the request path escaped for
            // XML content.
            content.Append("<a:href>http://" + this._request.CustDomain + "/" + Utility.EncodingXMLContent(this._request.RequestPath) + "</a:href>");
            content.Append(xmlBuf.ToString());
            content.Append("</a:response></a:multistatus>");

            StringBuilder header = new StringBuilder();
            header.StandardAppendLine("HTTP/1.1 207 Multi Status");
            header.StandardAppendLine("Content-Type: text/xml");
            // Content-Length is the UTF-8 byte count of the body rather than its character count,
            // so non-ASCII characters in the path still give the right length.
            header.StandardAppendLine("Content-Length: " + Encoding.UTF8.GetByteCount(content.ToString()));
            header.StandardAppendLine("Date: " + Utility.GetGMTDateString(DateTime.Now));
            header.StandardAppendLine("");
            // The header and the body are sent as two separate writes, header first.
            this._response.Send(header.ToString());
            this._response.Send(content.ToString());
        }
    }
}
