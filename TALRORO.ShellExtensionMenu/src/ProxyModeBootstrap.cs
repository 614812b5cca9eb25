/*
 * Runs once when the module loads and gives ProxyModeHelper a default SoftwareName only when none
 * is set.
 */
using TALRORO.Common.Util;
using System.Runtime.CompilerServices;

namespace TALRORO
{
    internal static class ProxyModeBootstrap
    {
        [ModuleInitializer]
        internal static void Init()
        {
            if (string.IsNullOrEmpty(ProxyModeHelper.SoftwareName))
            {
                ProxyModeHelper.SoftwareName = "WellaNoCloudDrive";
            }
        }
    }
}
