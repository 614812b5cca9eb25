/*
 * Keeps a process-wide map from secure code to token data (token string, customer ID, root path)
 * and answers lookups through CheckSecureCode. InitTokens fills the map from *.reg files in the
 * cache root, reading each file's content as Token_CustID_RootPath and registering it under the
 * file name. A lookup tries the exact code first, then a dotted four-part fallback that matches on
 * the first two parts.
 */
using System;
using System.Collections.Generic;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Data
{
    public class SecurityToken
    {
        /// <summary>
        /// Static, so it is shared by all callers; each secure code maps to one token.
        /// </summary>
        private static Dictionary<string, SecurityToken> hsRegisteredSecureCodes = new Dictionary<string, SecurityToken>();
        public string Token;
        public long CustID;
        public string RootPath;

        /// <summary>
        /// Removes any existing entry first, so registering the same code twice replaces the old
        /// token instead of making Add throw.
        /// </summary>
        public static void RegisterSecureCode(string secureCode, SecurityToken secToken)
        {
            if (hsRegisteredSecureCodes.ContainsKey(secureCode))
            {
                hsRegisteredSecureCodes.Remove(secureCode);
            }

            hsRegisteredSecureCodes.Add(secureCode, secToken);
        }
        /// <summary>
        /// Clears every registered code at once.
        /// </summary>
        public static void UnRegisterSecureCode()
        {
            hsRegisteredSecureCodes.Clear();
        }
        //根据SecureCode注册信息，获取setToken, setCustID, setRootPath.
        public static bool CheckSecureCode(string secureCode, ref SecurityToken secToken)
        {
            // An exact match sets secToken and returns true. Whenever false is returned, secToken
            // is left as the caller passed it.
            if (hsRegisteredSecureCodes.ContainsKey(secureCode))
            {
                hsRegisteredSecureCodes.TryGetValue(secureCode, out secToken);
                return true;
            }
            else
            {
                string[] sArr = StringUtil.StrToStrArray(secureCode, '.');
                if (sArr == null || sArr.Length != 4)
                {
                    return false;
                }

                if (sArr[2] != "254" && sArr[3] != "254")
                {
                    return false;
                }
                string key = sArr[0] + "." + sArr[1];

                // Takes the first matching key enumerated. Dictionary order is unspecified, so
                // when several keys match, which token is returned is not fixed.
                foreach (var kvp in hsRegisteredSecureCodes)
                {
                    if (!kvp.Key.StartsWith(key + "."))
                    {
                        continue;
                    }

                    secToken = kvp.Value;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Existing entries are not cleared first; codes with the same file name are replaced.
        /// </summary>
        public static void InitTokens()
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(ReqCache.GetCacheRootFolder(), "*.reg");
                foreach (string fi in files)
                {
                    SecurityToken st = new SecurityToken();
                    string content = "";
                    try
                    {
                        content = System.IO.File.ReadAllText(fi);
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Content over 2018 characters is treated as empty, so every field
                            // keeps its default, but the file is still registered.
                            if (content.Length > 2018)
                            {
                                content = "";
                            }
                            int inxTmp;
                            int inxTmp2 = 0;

                            // Traced on "abc_42_D:\root": Token is "abc", CustID is parsed from
                            // "42", and RootPath is "D:\root". Token is set only when the first
                            // underscore is past position 0.
                            inxTmp = content.IndexOf('_');
                            if (inxTmp > 0)
                            {
                                st.Token = content.Substring(0, inxTmp);
                            }

                            inxTmp2 = content.IndexOf('_', inxTmp + 1);
                            if (inxTmp2 > 0)
                            {
                                st.CustID = StringUtil.StrToLong(content.Substring(inxTmp + 1, inxTmp2 - inxTmp - 1));
                            }
                            else if (content.Length > inxTmp + 1)
                            {
                                st.CustID = StringUtil.StrToLong(content.Substring(inxTmp + 1));
                                inxTmp2 = content.Length;
                            }

                            if (inxTmp2 < content.Length)
                            {
                                st.RootPath = content.Substring(inxTmp2 + 1);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // The failure is logged, and the partly filled token is still registered
                        // below.
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }

                    RegisterSecureCode(System.IO.Path.GetFileNameWithoutExtension(fi), st);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file handler, such as listing the folder; they
                // are logged and no further files are registered.
                LogUtil.LogError(ex);
            }
        }

    }
}
