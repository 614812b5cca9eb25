/*
 * Splices locally cached files into a WebDAV PROPFIND multistatus reply so that they show up in a
 * directory listing. InsertCacheFiles takes the first href in the reply as the base URL and stores
 * it in a field. It then calls constructFiles once for each existing file, and each call builds a
 * response element from that base. The new elements go in just before the closing multistatus tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using WebDAVProxyCore.Util;
using DriveSqliteClient;

namespace WebDAVProxyCore.Command.PROPFINDHelper
{
    public class ProFindCacheHelper
    {
        /// <summary>
        /// Set by InsertCacheFiles before any constructFiles call and kept across calls. If a reply
        /// has no href, the previous value is used, or null, which concatenates as empty.
        /// </summary>
        private string baseURL;
        
        public string InsertCacheFiles(string[] cachefiles, string pContent)
        {
            if (cachefiles == null || cachefiles.Length == 0)
                return pContent;

            // Only the first href match is taken, and that one value becomes the prefix for every
            // added entry.
            Regex r = new Regex("<a:href>([^<]*)<\\/a:href>");
            Match m = r.Match(pContent);
            if (m.Success)
            {
                this.baseURL = m.Groups[1].Value;
            }

            StringBuilder sb = new StringBuilder();

            foreach (string cachfile in cachefiles)
            {
                FileInfo fi = new FileInfo(cachfile);
                // Paths that no longer exist are skipped silently, so the output can have fewer
                // entries than cachefiles.
                if (fi.Exists)
                {
                    sb.AppendLine(this.constructFiles(fi));
                }
            }

            string pattern = "</a:multistatus>";

            // LastIndexOf finds the final closing tag. If the tag is missing, the reply is
            // returned untouched and the built entries are dropped.
            int pLast = pContent.LastIndexOf(pattern);
            if (pLast < 0)
                return pContent;

            // Remove cuts off the tag and anything after it, so '...</a:response></a:multistatus>'
            // becomes '...</a:response>' followed by the entries and then the tag again.
            pContent = pContent.Remove(pLast);
            pContent = pContent + sb.ToString() + pattern;

            return pContent;
        }

        private string constructFiles(FileInfo fi)
        {
            StringBuilder sb = new StringBuilder();
            // Only the d prefix is declared here, so the a and b prefixes must be bound by the
            // surrounding multistatus document.
            sb.AppendLine("<a:response xmlns:d=\"urn:schemas-microsoft-com:\">");
            // The file name is percent-escaped, e.g. base '/dir' and file 'a b.txt' give
            // '/dir/a%20b.txt'.
            sb.AppendLine("<a:href>" + this.baseURL + "/" + Uri.EscapeDataString(fi.Name) + "</a:href>");
            sb.AppendLine("<a:propstat>");
            sb.AppendLine("<a:status>HTTP/1.1 200 OK</a:status>");
            sb.AppendLine("<a:prop>");
            sb.AppendLine("<d:Win32CreationTime>" + WebDAVProxyCore.Util.Utility.GetGMTDateString(fi.CreationTime) + "</d:Win32CreationTime>");
            sb.AppendLine("<d:Win32LastAccessTime>" + WebDAVProxyCore.Util.Utility.GetGMTDateString(fi.LastAccessTime) + "</d:Win32LastAccessTime>");
            sb.AppendLine("<d:Win32LastModifiedTime>" + WebDAVProxyCore.Util.Utility.GetGMTDateString(fi.LastWriteTime) + "</d:Win32LastModifiedTime>");
            sb.AppendLine("<a:getcontentlength b:dt=\"int\">" + fi.Length.ToString() + "</a:getcontentlength>");
            sb.AppendLine("<a:creationdate b:dt=\"dateTime.tz\">" + WebDAVProxyCore.Util.Utility.GetUTCDateString(fi.CreationTime) + "</a:creationdate>");
            // CDATA lets the raw name carry characters such as & or < without escaping.
            sb.AppendLine("<a:displayname><![CDATA[" + fi.Name + "]]></a:displayname>");
            // The ETag is the UTC last-write time in ticks, so it changes whenever the file is
            // rewritten.
            sb.AppendLine("<a:getetag>" + fi.LastWriteTimeUtc.Ticks.ToString() + "</a:getetag>");
            sb.AppendLine("<a:getlastmodified b:dt=\"dateTime.rfc1123\">" + WebDAVProxyCore.Util.Utility.GetGMTDateString(fi.LastWriteTime) + "</a:getlastmodified>");
            sb.AppendLine("<a:resourcetype />");
            sb.AppendLine("<a:supportedlock>");
            sb.AppendLine(" <a:lockentry>");
            sb.AppendLine("   <a:write />");
            sb.AppendLine("   <a:shared />");
            sb.AppendLine(" </a:lockentry>");
            sb.AppendLine("   <a:lockentry>");
            sb.AppendLine("   <a:write />");
            sb.AppendLine("   <a:exclusive />");
            sb.AppendLine("   </a:lockentry>");
            sb.AppendLine("</a:supportedlock>");
            sb.AppendLine("<a:ishidden b:dt=\"boolean\">0</a:ishidden>");
            // Every added entry is reported as a visible file, not a collection.
            sb.AppendLine("<a:iscollection b:dt=\"boolean\">0</a:iscollection>");
            sb.AppendLine("<a:getcontenttype></a:getcontenttype>");
            sb.AppendLine("</a:prop>");
            sb.AppendLine("</a:propstat>");
            sb.AppendLine("</a:response>");

            return sb.ToString();

        }
    }
}
