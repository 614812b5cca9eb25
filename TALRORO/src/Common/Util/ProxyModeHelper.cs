using System;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Whether the client runs with the drive service (service mode) or as the desktop program alone.
    /// </summary>
    public static class ProxyModeHelper
    {
        /// <summary>The product's program name; the shell extensions set it when they load.</summary>
        public static string SoftwareName { get; set; }

        /// <summary>
        /// Non-service mode everywhere but Windows (where the service runs under its own account).
        /// </summary>
        public static bool IsNonServiceMode()
        {
            return Environment.OSVersion.Platform != PlatformID.Win32NT;
        }
    }
}
