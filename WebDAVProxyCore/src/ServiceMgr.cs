/*
 * Starts and stops the HTTP server, toggling the shared shutdown flag and logging the assembly
 * version, read once into ver, on each transition.
 */
using System.Reflection;
using WebDAVProxyCore.Server;

namespace WebDAVProxyCore;

using TALRORO.Common;
using WebDAVProxyCore.Util;

public class ServiceMgr {
    HttpServer httpServer;
    #region Methods

    public void StartService(int port = 0) {
        // Zero or less keeps the current static HttpServer.Port; it is set before the server is
        // constructed and started.
        if (port > 0) {
            HttpServer.Port = port;
        }

        WellaNoSystem.Instance.IsShuttingDown = false;
        httpServer = new HttpServer();
        httpServer.StartServer();
        LogUtil.LogInfo($"#Service Core Version:{ver.ToString()}# RelyServer has been started -- initialized!");
        LogUtil.WriteInfoMsgIntoEventViewer($"WellaNoCloudDriveSvc has been started at {DateTime.Now}, ver={ver.ToString()}");
    }

    public void StopServie() {
        LogUtil.WriteInfoMsgIntoEventViewer($"WellaNoCloudDriveSvc has been stopped at {DateTime.Now}, ver={ver.ToString()}");
        WellaNoSystem.Instance.IsShuttingDown = true;
        // httpServer is only assigned by StartService, so this call needs a prior start.
        httpServer.StopService();
    }
    #endregion // Methods

    private Version ver = Assembly.GetExecutingAssembly().GetName().Version;
}
