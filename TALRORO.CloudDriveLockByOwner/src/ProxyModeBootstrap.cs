/*
 * Runs when the module loads and sets a default SoftwareName only if none has been set yet.
 */
using System.Runtime.CompilerServices;
using TALRORO.Common.Util;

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
