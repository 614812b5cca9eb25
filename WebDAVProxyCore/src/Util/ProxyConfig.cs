/*
 * Builds the storage service's host name and base URLs from static settings and the current UI
 * culture. Host picks a prefix by culture and appends BasicHost; UrlBase and SecureUrlBase build
 * on it, and SecureUrlBase switches to plain http for 192.168 hosts.
 */
using System;
using System.Reflection;

using WebDAVProxyCore.DB;
using System.Globalization;

namespace WebDAVProxyCore.Util
{
    public class ProxyConfig
    {

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static string BasicHostSelviria = "bizstorage.example";
        public static string BasicHost = "filestorage.example";
        /// <summary>
        /// Computed once at type initialization, from the culture current then, unlike Host, which
        /// is re-evaluated on each read; BasicHost must stay declared above, since static
        /// initializers run in textual order.
        /// </summary>
        public static string UrlBase = "http://" + Host;

        public static bool IsResellerVersion = false;


        public static string Host
        {
            get
            {
                string host = "www.";
                string lang = CultureInfo.CurrentUICulture.Name.ToLower();
                if (lang == "zh-cn")
                {
                    
                }
                else if (lang == "es-es")
                {
                    host = "spanish.";
                }
                    
                return host + BasicHost;
            }
        }

        public static string SecureUrlBase
        {
            get
            {
                if (IsTestHost)
                    return UrlBase;
                else
                    return "https://" + Host;
            }
        }

        public static bool IsTestHost
        {
            get
            {
                if (Host.StartsWith("192.168."))
                    return true;
                else
                    return false;
            }
        }


    }
}
