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
        /// Non-service mode: set by the program, else when TALRORO_NONSERVICEMODE is "true".
        /// </summary>
        public static bool? NonServiceMode { get; set; }

        public static bool IsNonServiceMode()
        {
            if (NonServiceMode.HasValue)
                return NonServiceMode.Value;
            return string.Compare(Environment.GetEnvironmentVariable("TALRORO_NONSERVICEMODE"), "true", true) == 0;
        }
    }
}
