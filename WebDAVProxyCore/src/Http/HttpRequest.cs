/*
 * Parses an incoming request on top of HttpParser. The request line yields the method, a token
 * taken from a leading tokenID path segment, and the unescaped path. When the path had no token,
 * TryParseToken fills token, secure code and user ID from the Host. The customer domain is set as
 * token plus SystemUtil.CustDomain wherever a token is assigned. The SSID used to find a
 * ConstructDataSet comes from a 127.-style host, or else from a *.bin file name in the cache root.
 * Cookies are parsed lazily into a dictionary on the first lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using TALRORO.Common;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Http
{
    public class HttpRequest : HttpParser
    {
        public string HttpCmd = "";
        /// <summary>
        /// Unescaped path with any leading tokenID segment and all empty segments removed; "/" when
        /// nothing remains.
        /// </summary>
        public string RequestPath = "";

        /// <summary>
        /// Set from the Host name or from a secure code accepted by SecurityToken; stays 0 when
        /// TryParseToken assigns nothing.
        /// </summary>
        public long ReqUserID;
        /// <summary>
        /// Comes from the path's tokenID segment, or else from the Host in TryParseToken; empty
        /// when neither supplies one.
        /// </summary>
        public string Token = "";
        public string SecureCode = "";
        /// <summary>
        /// Static, so a single set is shared by every request object.
        /// </summary>
        public static HashSet<string> hsRegisteredTokens = new HashSet<string>();
        /// <summary>
        /// Chosen by ParseSSIDFromHost or GetConstructDataSet; it may hold "0" after the
        /// cache-folder fallback finds no match.
        /// </summary>
        public string WindowsSSID = "";
        /// <summary>
        /// Filled on the first GetCookieValue call that finds cookies, then reused; it stays null
        /// while the Cookie header is missing or empty.
        /// </summary>
        private Dictionary<string, string> dictCookies;

        public HttpRequest(BinaryReader netStream)
                : base(netStream)
        {
        }

        /// <summary>
        /// Splits the request line on spaces and expects at least three parts, since arrs[1] and
        /// arrs[2] are read without a length check. Example: "GET /tokenIDab/docs/a%20b.txt
        /// HTTP/1.1" gives Token "ab" and RequestPath "/docs/a b.txt", and returns "GET
        /// /docs/a%20b.txt HTTP/1.1", so the rewritten line keeps the escaped path but drops the
        /// token.
        /// </summary>
        protected override string ParseFirstLine(string firstLine)
        {
            if (string.IsNullOrEmpty(firstLine))
                throw new Exception("Http request is invalid!");

            string[] arrs = firstLine.Split(' ');
            HttpCmd = arrs[0];

            int index = 1;
            var requestFilePath = "";
            string[] arrPath = arrs[1].Split('/');
            
            if (arrPath != null && arrPath.Length >= 2)
            {
                string tokenFlag = "tokenID";
                // Only the first segment is checked; a tokenID segment later in the path stays
                // part of the path.
                if (arrPath[1].StartsWith(tokenFlag, StringComparison.OrdinalIgnoreCase))
                {
                    // StartsWith already matched at position 0, so tokenPos is 7 and Token is the
                    // rest of the segment, e.g. "TOKENIDab" gives "ab".
                    int tokenPos = arrPath[1].IndexOf(tokenFlag, StringComparison.OrdinalIgnoreCase) + tokenFlag.Length; //mark the end of tokenID
                    this.Token = arrPath[1].Substring(tokenPos);
                    index = 2;
                }
            }
            // Empty segments are dropped, so "//docs//a/" becomes "/docs/a".
            for (; index < arrPath.Length; index++)
            {
                if (!string.IsNullOrEmpty(arrPath[index]))
                {
                    requestFilePath = requestFilePath + "/" + arrPath[index];
                }
            }

            if (string.IsNullOrEmpty(requestFilePath))
                requestFilePath = "/";

            // Only the stored path is unescaped; the returned line keeps the escaped form.
            RequestPath = Uri.UnescapeDataString(requestFilePath);
            // Set even when Token is empty, giving "." followed by the configured domain;
            // TryParseToken may overwrite it later.
            CustDomain = Token + "." + SystemUtil.CustDomain;
            return HttpCmd + " " + requestFilePath + " " + arrs[2];
        }

        /// <summary>
        /// Runs only when the path gave no token and a Host is known. The Host is split on '.',
        /// with any port still attached to the last part. A 127. prefix, or a count of 6, 5 or 4
        /// parts, selects the format; any other count leaves everything unset.
        /// </summary>
        protected override void TryParseToken()
        {
            if (string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(SrcHost))
            {
                string[] arrs = SrcHost.Split('.');

                // Loopback-style hosts carry the secure code itself. The port is cut off, and
                // token, domain and user ID are taken only when SecurityToken accepts the code;
                // the method returns here either way.
                if (SrcHost.StartsWith("127."))
                {
                    SecureCode = SrcHost;
                    var pos = SecureCode.IndexOf(":");
                    if (pos > 0) SecureCode = SecureCode.Substring(0, pos);
                    
                    SecurityToken st = null;
                    if (SecurityToken.CheckSecureCode(SecureCode, ref st) && st!=null)
                    {
                        Token = st.Token;
                        CustDomain = Token + "." + SystemUtil.CustDomain;
                        ReqUserID = st.CustID;
                    }
                    return;
                }

                // Six parts: the second part is the token, and the first is a secure code whose
                // text before its last '-' is the user ID, e.g. "42-x9" gives 42.
                if (arrs.Length == 6)
                {
                    Token = arrs[1]; //Custdomain = arrs[1]+"."+cfgDomain
                    CustDomain = Token + "." + SystemUtil.CustDomain;

                    SecureCode = arrs[0];
                    if (!string.IsNullOrEmpty(SecureCode))
                    {
                        int pos = SecureCode.LastIndexOf('-');
                        if (pos > 0)
                        {
                            string userID = SecureCode.Substring(0, pos);
                            ReqUserID = TALRORO.Common.Util.StringUtil.StrToLong(userID);
                            return;
                        }
                    }
                }
                else if (arrs.Length == 5)
                {
                    // Five parts: the second part is the token and the whole first part is the
                    // user ID.
                    Token = arrs[1]; //Custdomain = arrs[1]+"."+cfgDomain
                    CustDomain = Token + "." + SystemUtil.CustDomain;
                    SecureCode = arrs[0];
                    if (!string.IsNullOrEmpty(SecureCode))
                    {
                        ReqUserID = TALRORO.Common.Util.StringUtil.StrToLong(SecureCode);
                        return;
                    }
                }
                else if (arrs.Length == 4)
                {
                    // Four parts carry no token; the first part is checked as a secure code and
                    // supplies token and user ID only if accepted.
                    SecureCode = arrs[0];
                    
                    SecurityToken st = null;
                    if (SecurityToken.CheckSecureCode(SecureCode, ref st) && st != null)
                    {
                        Token = st.Token;
                        CustDomain = Token + "." + SystemUtil.CustDomain;
                        ReqUserID = st.CustID;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the SSID from the second part of a 127.-style host after removing any port, e.g.
        /// "127.15.a.b:8080" gives "15"; "0" counts as none. For other hosts WindowsSSID keeps its
        /// previous value.
        /// </summary>
        public ConstructDataSet ParseSSIDFromHost(string host)
        {
            //XP/Linux use http://127.[ssid].<domain>/
            if (host.StartsWith("127."))
            {
                var pos = host.IndexOf(":");
                if (pos > 0) host = host.Substring(0, pos);

                if (host.LastIndexOf('.') > 1)
                {
                    string[] arrs = host.Split('.');
                    string ssid = arrs[1];
                    WindowsSSID = ssid != "0" ? ssid : "";
                }
            }

            return GetConstructDataSet(WindowsSSID);
        }

        public ConstructDataSet GetConstructDataSet()
        {
            return this.GetConstructDataSet(WindowsSSID);
        }

        /// <summary>
        /// An empty or "0" SSID is replaced by the one found in the cache folder and stored in
        /// WindowsSSID, which may itself be "0". A data set already cached for that SSID is
        /// returned before a new one is constructed.
        /// </summary>
        public ConstructDataSet GetConstructDataSet(string ssid)
        {
            ConstructDataSet ds = null;
            if (string.IsNullOrEmpty(ssid) || ssid == "0")
            {
                WindowsSSID = GetSSIDFromOldFormatUrl(); //try to get ssid from old url and client cached file
                ssid = WindowsSSID;
            }

            //first try to find cached Construct DataSet
            var cached_ds = ConstructDataSet.GetDataSetByWinSSID(ssid);
            if (cached_ds != null)
                return cached_ds;

            ds = new ConstructDataSet(ssid);
            return ds;
        }

        /// <summary>
        /// Scans the cache root for *.bin files whose bare name matches the pattern. It takes the
        /// first match in the order Directory.GetFiles returns, which is unspecified, and strips
        /// "Settings.bin", so "12345Settings.bin" yields "12345". Returns "0" when nothing matches.
        /// </summary>
        private string GetSSIDFromOldFormatUrl()
        {
            string cachePath = WebDAVCacheDir.GetCacheRootPath();
            string ssid = "0";

            List<string> sublist = new List<string>();
            string[] files = Directory.GetFiles(cachePath, "*.bin");
            string pattern = "\\d+\\w+.bin";

            foreach (string file in files)
            {
                string f = file.Replace(cachePath + Path.DirectorySeparatorChar, "");
                Regex reg = new Regex(pattern, RegexOptions.IgnoreCase);
                Match m = reg.Match(f);
                if (m.Success)
                {
                    sublist.Add(file);
                }
            }

            if (sublist.Count > 0)
            {
                string j = sublist[0];
                ssid = j.Replace(cachePath + Path.DirectorySeparatorChar, "").Replace("Settings.bin", "");
            }
            return ssid;
        }

        public override void ReadHeader()
        {
            base.ReadHeader();
        }

        /// <summary>
        /// Parses the Cookie header once and answers later calls from dictCookies, so a header
        /// changed afterwards is not seen. Returns null when the header is missing or empty, or
        /// when the name is absent.
        /// </summary>
        public string GetCookieValue(string cookieName)
        {
            if (dictCookies != null)
            {
                string cookieValue;
                if (dictCookies.TryGetValue(cookieName, out cookieValue))
                    return cookieValue;
                else
                    return null;
            }

            string cookie = "";
            if (!Headers.TryGetValue("Cookie", out cookie) || String.IsNullOrEmpty(cookie))
                return null;

            string[] arrs = WebDAVProxyCore.Util.StringUtil.StrToStrArray(cookie, ';');
            if (arrs == null || arrs.Length == 0)
                return null;

            dictCookies = new Dictionary<string, string>();
            for (int i = 0; i < arrs.Length; i++)
            {
                // Splits each pair at the first '=' only and trims both sides, so "b = x=y" maps b
                // to "x=y". A pair with no value is skipped, and a repeated name keeps its last
                // value.
                string[] keyValue = arrs[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyValue != null && keyValue.Length >= 2)
                {
                    dictCookies[keyValue[0]] = keyValue[1];
                }
            }

            string dataStr = "";
            if (dictCookies != null)
            {
                dictCookies.TryGetValue(cookieName, out dataStr);
                return dataStr;
            }
            else
                return dataStr;
        }
    }

}
