using System;
using TALRORO.Common;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Facts about the machine and the service the handlers branch on.
    /// </summary>
    public static class SystemUtil
    {
        private static string custDomain;

        public static bool isMacOS
        {
            get { return OperatingSystem.IsMacOS(); }
        }

        /// <summary>
        /// Host of the cloud service.
        /// </summary>
        public static string Host
        {
            get { return WellaNoSystem.Instance.Host; }
        }

        /// <summary>
        /// Domain under which customer tokens form host names ("token.domain"); the cloud host unless set.
        /// </summary>
        public static string CustDomain
        {
            get { return string.IsNullOrEmpty(custDomain) ? Host : custDomain; }
            set { custDomain = value; }
        }

        public static bool IsShuttingDown
        {
            get { return WellaNoSystem.Instance.IsShuttingDown; }
        }
    }
}
