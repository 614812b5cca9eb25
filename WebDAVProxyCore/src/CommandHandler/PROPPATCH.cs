/*
 * Handles WebDAV PROPPATCH by reading Windows time and attribute properties from the first DAV:set
 * block and applying them to a file through storageProvider.UpdateFile. It answers each set
 * property with 200 and each removed property with 403, inside a 207 Multi-Status body. The
 * propstat fragments collect in one builder and are wrapped with the root element and href only at
 * the end.
 */
using System;
using System.Xml;
using System.Text;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.CommandHandler { 
    public class PROPPATCH: CommandHandlerBase {

       
        protected override void Process() {
            var path = _request.RequestPath;

            StringBuilder sb = new StringBuilder();
            XmlDocument xmlDoc = new XmlDocument();
            string bodyContent = _request.ReadWholeBodyContent();
            bool needSetCookie = false;
            DateTime launchTime = DateTime.Now;
            // An empty body skips all parsing and yields a response that contains only the href.
            if (!String.IsNullOrEmpty(bodyContent)) {
                xmlDoc.LoadXml(bodyContent);
                XmlNodeList setNodeLst = xmlDoc.GetElementsByTagName("set", "DAV:");
                if (setNodeLst != null && setNodeLst.Count > 0) {
                    XmlNode setNode = setNodeLst.Item(0);
                    XmlNode propNode = setNode.FirstChild;
                    // Only the first set element is used, and its first child must be named prop
                    // in any case; otherwise nothing is appended for the set block.
                    if (String.Compare(propNode.LocalName, "prop", true) == 0) {
                        XmlNode tempNode = propNode.FirstChild;
                        // A time not present in the request stays DateTime.MinValue when passed to
                        // UpdateFile.
                        DateTime creationTime = DateTime.MinValue;
                        DateTime lastWriteTime = DateTime.MinValue;
                        sb.Append("<a:propstat>");
                        sb.Append("<a:status>HTTP/1.1 200 OK</a:status>");
                        sb.Append("<a:prop>");

                        bool isReadOnlyFile = false;
                        while (tempNode != null) {
                            try {
                                if (String.Compare("Win32CreationTime", tempNode.LocalName, true) == 0) {
                                    String creationTimeStr = tempNode.InnerXml.Trim();
                                    creationTime = DateTime.Parse(creationTimeStr);
                                } else if (String.Compare("Win32LastModifiedTime", tempNode.LocalName, true) == 0) {
                                    String lastWriteTimeStr = tempNode.InnerXml.Trim();
                                    lastWriteTime = DateTime.Parse(lastWriteTimeStr);
                                }
                                else if (String.Compare("Win32FileAttributes", tempNode.LocalName, true) == 0)
                                {
                                    string attr = tempNode.InnerXml.Trim();
                                    // The value is read as hex, with a 0x prefix added if absent:
                                    // "00000022" becomes "0x00000022", which is 34, and 34 & 2
                                    // equals 2, so isReadOnlyFile becomes true.
                                    if (!attr.StartsWith("0x"))
                                    {
                                        attr = "0x" + attr;
                                    }

                                    int iAttr = Convert.ToInt32(attr, 16);
                                    isReadOnlyFile = ((iAttr & 0x00000002) == 0x00000002);
                                }
                            } catch (Exception ex2) {
                                // A value that fails to parse is logged and leaves the matching
                                // variable at its previous value.
                                Util.LogUtil.LogError("WebDAV--PROPPATCH--" + ex2.Message + " " + ex2.StackTrace);
                            } finally {
                                // The finally runs even when parsing throws, so every property,
                                // valid or not, is echoed as an empty b: element under the 200
                                // status, and the loop always advances.
                                sb.Append("<b:" + tempNode.LocalName + "/>");
                                tempNode = tempNode.NextSibling;
                            }                            
                        }

                        var info = storageProvider.GetInfoWithCache(_request.RequestPath);
                        // Only files are updated; for a folder the parsed values are discarded,
                        // but the 200 status is still returned.
                        if (info.ObjType == (int)ObjectType.FTP_FILE)
                        {
                            storageProvider.UpdateFile(_request.RequestPath, creationTime, lastWriteTime, isReadOnlyFile);
                            // The cookie time drops sub-second precision: a write time of
                            // 10:15:30.750 becomes 10:15:30.
                            launchTime = new DateTime(lastWriteTime.Year, lastWriteTime.Month, lastWriteTime.Day,
                                lastWriteTime.Hour, lastWriteTime.Minute, lastWriteTime.Second);
                            needSetCookie = true;
                        }
                        
                        
                       
                        sb.Append("</a:prop></a:propstat>");
                    }
                }

                XmlNodeList removeNodeLst = xmlDoc.GetElementsByTagName("remove", "DAV:");
                if (removeNodeLst != null && removeNodeLst.Count > 0) {
                    XmlNode setNode = removeNodeLst.Item(0);
                    XmlNode propNode = setNode.FirstChild;
                    if (String.Compare(propNode.LocalName, "prop", true) == 0) {
                        XmlNode tempNode = propNode.FirstChild;
                        while (tempNode != null) {
                            // Nothing is removed; each property named under remove gets its own
                            // 403 propstat.
                            sb.Append("<a:propstat><a:prop><b:" + tempNode.LocalName + "/></a:prop><a:status>HTTP/1.1 403 Not Allowed</a:status></a:propstat>");
                            tempNode = tempNode.NextSibling;
                        }
                    }
                }
            }
            _response.HttpStatusCode = 207;
            _response.HttpStatusDescription = "Multi-Status";
            _response.AddHeader("Content-Type", "text/xml");
            // The last-modified header is added only after a file update, and only for extensions
            // that AllowToLockFile accepts.
            if (needSetCookie && Util.Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(path),
                _request.GetConstructDataSet(_request.WindowsSSID))) {
                AddLastModifiedHeader(launchTime, _request.RequestPath);
                Util.LogUtil.LogInfo("PROPPATCH " + path + " set cookie: last modified.");
            }

            StringBuilder newSb = new StringBuilder();
            string dirPath = GetFullPath(_request.RequestPath);
            string encodingUrlPath = Util.Utility.EncodingURLPath(dirPath);
            newSb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // Here prefix a is DAV:, and the b: property names echoed above belong to the second
            // namespace declared on this root.
            newSb.Append("<a:multistatus xmlns:a=\"DAV:\" xmlns:b=\"urn:schemas-microsoft-com:\"><a:response><a:href>");
            newSb.Append(encodingUrlPath);
            newSb.Append("</a:href>");
            newSb.Append(sb);
            newSb.Append("</a:response></a:multistatus>");
            string responseBodyContent = newSb.ToString();
            _response.AddHeader("Content-Length", responseBodyContent.Length.ToString());
            // Header and body go out together in one Send call.
            _response.Send(_response.OutputHeaderString("") + responseBodyContent);
        }
    }
}
