namespace DriveProxyCore.Command.MapDrive;

/// <summary>
/// Maps, renames and unmaps drives for the EXECUTE command's DRIVEMGR_* methods; answers the JSON of a FuncResult.
/// </summary>
public interface IDriveMapper {
    string Process(string method, string decBody, string winSSID);
}
