/*
 * Handles drive-manager commands: Process parses the request body as a DirInfo and records the
 * command, overwriting both fields on every call. It returns a JSON-serialized FuncResult<bool>
 * whose Result is set to true for the four listed command strings, and logs the outcome.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace DriveProxyCore.Command.MapDrive;

using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using Newtonsoft.Json;

internal class MapDrive : IDriveMapper {
    private string _cmd;
    private DirInfo _drive;

    public MapDrive() {
    }

    public MapDrive(string method, string drive) {
        _cmd = method;
        _drive = JsonConvert.DeserializeObject<DirInfo>(drive);
    }

    public string Process(string method, string decBody, string winSSID) {
        _cmd = method;

        _drive = JsonConvert.DeserializeObject<DirInfo>(decBody);

        var rslt = new FuncResult<bool>();
        // Rename and update share one branch; a command not listed here leaves Result as
        // FuncResult<bool> constructed it.
        switch (_cmd) {
            case "DRIVEMGR_MAPD":
                rslt.Result = true;
                break;
            case "DRIVEMGR_RENA":
            case "DRIVEMGR_UPDA":
                rslt.Result = true;
                break;
            case "DRIVEMGR_UMAP":
                rslt.Result = true;
                break;
        }
        LogUtil.LogInfo($"[MapDrive], command={_cmd}, result={rslt.Result}");
        return JsonConvert.SerializeObject(rslt);
    }

}
