using System;
using System.Security.Principal;

namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// The ID of the signed-in Windows user, which names that user's files in the cache root (e.g.
    /// "&lt;SID&gt;Settings.bin.ini"): TALRORO_WINSSID if set, else the user's SID on Windows and the user
    /// name elsewhere.
    /// </summary>
    public static class SSIDManager
    {
        public const string WindowSSIDEnvironmentVariable = "TALRORO_WINSSID";

        public static string WindowSSID
        {
            get
            {
                string ssid = Environment.GetEnvironmentVariable(WindowSSIDEnvironmentVariable);
                if (!string.IsNullOrEmpty(ssid))
                {
                    return ssid;
                }
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        if (identity.User != null)
                        {
                            return identity.User.Value;
                        }
                    }
                }
                return Environment.UserName;
            }
        }
    }
}
