/*
 * Supplies the client identity strings used for requests. Each value is built on first read,
 * cached in a static field, and kept until a setter replaces it.
 */
using System;

namespace TALRORO.Common.APIUtil
{
    /// <summary>
    /// Client identity sent with every API request.
    /// </summary>
    public class APIConfigBase
    {
        private static string userAgent;
        public static string UserAgent
        {
            get
            {
                // A null or empty cache triggers a rebuild, so setting null or "" restores the
                // default on the next read. The default reads XOS, which may build that value
                // first.
                if (string.IsNullOrEmpty(userAgent))
                {
                    userAgent = "TALRORO/" + typeof(APIConfigBase).Assembly.GetName().Version + " (" + XOS + ")";
                }
                return userAgent;
            }
            set { userAgent = value; }
        }

        private static string xOS;
        public static string XOS
        {
            get
            {
                if (string.IsNullOrEmpty(xOS))
                {
                    xOS = Environment.OSVersion.VersionString;
                }
                return xOS;
            }
            set { xOS = value; }
        }
    }
}
