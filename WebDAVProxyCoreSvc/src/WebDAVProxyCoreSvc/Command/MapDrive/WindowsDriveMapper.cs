/*
 * Handles drive-management commands. It reads a JSON request body, lazily creates a
 * FileLockingManager from the caller's winSSID and a DokanManager from the body's customerID, then
 * dispatches on the method string to mount, rename, unmount or repair drives through that
 * DokanManager. Both managers live in public properties and are created at most once per instance,
 * so the first call that supplies a winSSID or a parseable customerID fixes them for all later
 * calls. DRIVEMGR_ENSURE_DOKAN2 runs before the manager check and uses its own temporary
 * DokanManager. Apart from exceptions raised outside the try blocks, each path ends by serializing
 * a FuncResult<bool> to a JSON string.
 */
using System;
using System.IO;
using System.Reflection;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using DokanFS;
using WebDAVProxyCoreSvc.AutoFileLocking;
using WebDAVProxyCore.Util;
using Newtonsoft.Json;

namespace WebDAVProxyCoreSvc.Command.MapDrive
{
    public class WindowsDriveMapper : DriveProxyCore.Command.MapDrive.IDriveMapper
    {
        /// <summary>
        /// Set from outside or created by Process on the first call with a numeric customerID. Once
        /// it is non-null, Process never replaces it, so a later call with a different customerID
        /// still uses the first manager.
        /// </summary>
        public DokanManager DokanManager { get; set; }
        /// <summary>
        /// Created lazily from the first non-empty winSSID and starts monitoring immediately.
        /// Process does not use it again after creating it.
        /// </summary>
        public FileLockingManager FileLockingManager { get; set; }

        /// <summary>
        /// method selects the command, decBody is the JSON request text, and winSSID is used only
        /// to build the FileLockingManager and to fill WindowSSID when mounting. The returned JSON
        /// has Result true only on success. Its Description carries a localized message, an enum
        /// name or exception text.
        /// </summary>
        public string Process(string method, string decBody, string winSSID)
        {
            // Stays empty when the body parses to null or has no customerID, which stops
            // DokanManager from being created below.
            string customerID = "";
            // The body is parsed as dynamic, so fields are looked up by name at runtime. Text that
            // is not valid JSON throws here, outside any try block, so the exception leaves
            // Process.
            dynamic jsonObj = JsonConvert.DeserializeObject(decBody);
            if (jsonObj != null && jsonObj.customerID != null)
            {
                customerID = jsonObj.customerID.ToString();
            }

            LogUtil.LogInfo($"[WindowsDriveMapper] Process method={method}, winSSID={winSSID}, customerID={customerID}");
            // Filled in by whichever branch runs; all of its fields become the JSON response.
            FuncResult<bool> result = new FuncResult<bool>();
            // Creation needs both a null field and a non-empty winSSID, so calls without a session
            // id neither create nor replace the manager.
            if (FileLockingManager == null && !string.IsNullOrEmpty(winSSID))
            {
                LogUtil.LogInfo("[WindowsDriveMapper] Creating FileLockingManager with winSSID=" + winSSID);
                FileLockingManager = new FileLockingManager(winSSID);
                FileLockingManager.StartMonitoring(false);
                LogUtil.LogInfo("[WindowsDriveMapper] FileLockingManager started monitoring");
            }
            if (DokanManager == null && !string.IsNullOrEmpty(customerID))
            {
                try
                {
                    LogUtil.LogInfo("[WindowsDriveMapper] Creating DokanManager with customerID=" + customerID);
                    // long.Parse throws for a customerID like "abc" or one beyond the range of
                    // long. The catch only logs, leaving DokanManager null, so mapping commands
                    // then take the not-initialized branch.
                    DokanManager = new DokanManager(long.Parse(customerID), false);
                    LogUtil.LogInfo("[WindowsDriveMapper] DokanManager created successfully");
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("[WindowsDriveMapper] Failed to initialize DokanManager: " + ex.Message);
                }
            }
            // Checked before the DokanManager null test, so the driver can be ensured even when no
            // customerID was given or parsing it failed.
            if (method == "DRIVEMGR_ENSURE_DOKAN2")
            {
                try
                {
                    string installFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Uses a temporary DokanManager built with customer 0 instead of the stored
                    // one. The install folder is the directory of the running assembly, and the
                    // version literal matches the one used by DRIVEMGR_REPAIR_DRIVE_COMPOMENT.
                    DokanRepairResult repairResult = new DokanManager(0L, false).RepairDokan(installFolder, "2.3.1.1000");
                    // status carries the raw enum value and Description its name. For example, a
                    // NeedRestart outcome gives Result false and Description "NeedRestart".
                    result.status = (int)repairResult;
                    result.Result = repairResult == DokanRepairResult.Success;
                    result.Description = repairResult.ToString();
                    LogUtil.LogInfo($"[WindowsDriveMapper] DRIVEMGR_ENSURE_DOKAN2 -> {repairResult}, installFolder:{installFolder}");
                }
                catch (Exception ex2)
                {
                    LogUtil.LogError("[WindowsDriveMapper] DRIVEMGR_ENSURE_DOKAN2 failed: " + ex2.Message);
                    result.Result = false;
                    result.Description = ex2.Message;
                }
                LogUtil.LogInfo($"[WindowsDriveMapper], command={method}, result={result.Result}");
                // Returns early, so the shared log line and serialization at the end of the method
                // are not reached for this command.
                return JsonConvert.SerializeObject(result);
            }
            // A method name not listed in this switch leaves result as constructed, and it is
            // still serialized at the end.
            if (DokanManager != null)
            {
                switch (method)
                {
                    case "DRIVEMGR_MAPD":
                        try
                        {
                            // Missing JSON members become empty strings rather than null. The
                            // drive type is read from the key DriveType with a capital D, unlike
                            // the other keys. WindowSSID comes from the parameter, not the body.
                            DokanManager.DriveInfo driveMountInfo = new DokanManager.DriveInfo
                            {
                                driveLetter = (jsonObj.driveLetter != null ? jsonObj.driveLetter.ToString() : ""),
                                driveName = (jsonObj.driveName != null ? jsonObj.driveName.ToString() : ""),
                                cloudPath = (jsonObj.cloudPath != null ? jsonObj.cloudPath.ToString() : ""),
                                driveURL = (jsonObj.driveURL != null ? jsonObj.driveURL.ToString() : ""),
                                driveType = (jsonObj.DriveType != null ? jsonObj.DriveType.ToString() : ""),
                                customerID = (jsonObj.customerID != null ? jsonObj.customerID.ToString() : ""),
                                WindowSSID = winSSID
                            };
                            // A cloudPath that is exactly one or two backslashes is left as it is.
                            // Every other value goes through RemovePathBackslashAtEnd before
                            // mounting.
                            if (driveMountInfo.cloudPath != @"\" && driveMountInfo.cloudPath != @"\\")
                            {
                                driveMountInfo.cloudPath = WebDAVProxyCore.Util.Utility.RemovePathBackslashAtEnd(driveMountInfo.cloudPath);
                            }
                            if (string.IsNullOrEmpty(driveMountInfo.customerID))
                            {
                                driveMountInfo.customerID = customerID;
                            }
                            // status is set from the raw MountResult before the switch, so callers
                            // receive the numeric code even for values that fall to the default
                            // branch.
                            MountResult drvMouRes = DokanManager.MountDrive(driveMountInfo);
                            result.status = (int)drvMouRes;
                            // Only Success sets Result to true. Each listed failure maps to its
                            // own localized message key, and any MountResult not listed gets the
                            // generic FailedToMountDrive message.
                            switch (drvMouRes)
                            {
                                case MountResult.Success:
                                    result.Result = true;
                                    result.Description = Localizer.T("DriveMountedSuccessfully");
                                    LogUtil.LogInfo("[WindowsDriveMapper] Mapped drive " + driveMountInfo.driveLetter + ": " + driveMountInfo.driveName);
                                    break;
                                case MountResult.NeedRestart:
                                    result.Result = false;
                                    result.Description = Localizer.T("SystemRestartRequiredForDriveComponentRepair");
                                    LogUtil.LogInfo("[WindowsDriveMapper] Drive " + driveMountInfo.driveLetter + " requires system restart");
                                    break;
                                case MountResult.DriverInstallError:
                                    result.Result = false;
                                    result.Description = Localizer.T("DriveComponentInstallationError");
                                    LogUtil.LogError("[WindowsDriveMapper] Driver install error for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.MountError:
                                    result.Result = false;
                                    result.Description = Localizer.T("DriveMountErrorAfterRetries");
                                    LogUtil.LogError("[WindowsDriveMapper] Mount error for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.FileCopyFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToCopyDriveComponentFiles");
                                    LogUtil.LogError("[WindowsDriveMapper] File copy failed for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.ServiceCreationFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToCreateDriveService");
                                    LogUtil.LogError("[WindowsDriveMapper] Service creation failed for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.ServiceStartFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToStartDriveService");
                                    LogUtil.LogError("[WindowsDriveMapper] Service start failed for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.UpdateFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToUpdateDriveComponent");
                                    LogUtil.LogError("[WindowsDriveMapper] Update failed for drive " + driveMountInfo.driveLetter);
                                    break;
                                case MountResult.DriveLetterError:
                                    result.Result = false;
                                    result.Description = Localizer.T("DriveBadLetter");
                                    LogUtil.LogError("[WindowsDriveMapper] Mount error for drive " + driveMountInfo.driveLetter);
                                    break;
                                default:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToMountDrive");
                                    LogUtil.LogError("[WindowsDriveMapper] Failed to map drive " + driveMountInfo.driveLetter);
                                    break;
                            }
                        }
                        catch (Exception ex4)
                        {
                            // Any exception here, including one from dynamic member access on the
                            // body, becomes a failed result whose Description is the raw message
                            // prefixed with "Exception: ", so Process still returns JSON.
                            LogUtil.LogError("[WindowsDriveMapper] Error mapping drive: " + ex4.Message);
                            result.Result = false;
                            result.Description = "Exception: " + ex4.Message;
                        }
                        break;
                    // Both command names run the same rename. Only driveLetter and driveName are
                    // read from the body, and status is not set.
                    case "DRIVEMGR_RENA":
                    case "DRIVEMGR_UPDA":
                        try
                        {
                            string driveLetter = (jsonObj.driveLetter != null ? jsonObj.driveLetter.ToString() : "");
                            string newDriveName = (jsonObj.driveName != null ? jsonObj.driveName.ToString() : "");
                            // Success is reported whenever RenameDrive returns without throwing;
                            // no result value is checked.
                            DokanManager.RenameDrive(driveLetter, newDriveName);
                            result.Result = true;
                            result.Description = Localizer.T("DriveRenamedSuccessfully");
                            LogUtil.LogInfo("[WindowsDriveMapper] Renamed drive " + driveLetter + " to " + newDriveName);
                        }
                        catch (Exception ex5)
                        {
                            LogUtil.LogError("[WindowsDriveMapper] Error renaming drive: " + ex5.Message);
                            result.Result = false;
                            result.Description = "Exception: " + ex5.Message;
                        }
                        break;
                    case "DRIVEMGR_UMAP":
                        try
                        {
                            string driveLetter2 = (jsonObj.driveLetter != null ? jsonObj.driveLetter.ToString() : "");
                            // Works like renaming: finishing without an exception counts as
                            // success. An empty driveLetter is passed on unchanged.
                            DokanManager.UnmountDrive(driveLetter2);
                            result.Result = true;
                            result.Description = Localizer.T("DriveUnmountedSuccessfully");
                            LogUtil.LogInfo("[WindowsDriveMapper] Unmapped drive " + driveLetter2);
                        }
                        catch (Exception ex6)
                        {
                            LogUtil.LogError("[WindowsDriveMapper] Error unmapping drive: " + ex6.Message);
                            result.Result = false;
                            result.Description = "Exception: " + ex6.Message;
                        }
                        break;
                    case "DRIVEMGR_REPAIR_DRIVE_COMPOMENT":
                        try
                        {
                            // Unlike DRIVEMGR_ENSURE_DOKAN2, this repair uses the stored
                            // DokanManager, so it runs only once a manager exists.
                            string installFolder2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            DokanRepairResult repairResult2 = DokanManager.RepairDokan(installFolder2, "2.3.1.1000");
                            result.status = (int)repairResult2;
                            // Each listed DokanRepairResult failure maps to a localized message
                            // key with Result false. Values not listed fall to
                            // FailedToRepairDriveComponent.
                            switch (repairResult2)
                            {
                                case DokanRepairResult.Success:
                                    result.Result = true;
                                    result.Description = Localizer.T("DriveComponentRepairedSuccessfully");
                                    LogUtil.LogInfo("[WindowsDriveMapper] Drive component repaired successfully");
                                    break;
                                // NeedRestart still gives Result false, even though it is logged
                                // at info level rather than as an error.
                                case DokanRepairResult.NeedRestart:
                                    result.Result = false;
                                    result.Description = Localizer.T("SystemRestartRequiredForDriveRepair");
                                    LogUtil.LogInfo("[WindowsDriveMapper] Drive repair requires system restart");
                                    break;
                                case DokanRepairResult.UpdateFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToUpdateDriveComponent");
                                    LogUtil.LogError("[WindowsDriveMapper] Drive component update failed");
                                    break;
                                case DokanRepairResult.FileCopyFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToCopyDriveComponentFiles");
                                    LogUtil.LogError("[WindowsDriveMapper] Drive component file copy failed");
                                    break;
                                case DokanRepairResult.ServiceCreationFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToCreateDriveService");
                                    LogUtil.LogError("[WindowsDriveMapper] Drive service creation failed");
                                    break;
                                case DokanRepairResult.ServiceStartFailed:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToStartDriveService");
                                    LogUtil.LogError("[WindowsDriveMapper] Drive service start failed");
                                    break;
                                default:
                                    result.Result = false;
                                    result.Description = Localizer.T("FailedToRepairDriveComponent");
                                    LogUtil.LogError("[WindowsDriveMapper] Failed to repair drive component");
                                    break;
                            }
                        }
                        catch (Exception ex7)
                        {
                            LogUtil.LogError("[WindowsDriveMapper] Error repairing Dokan: " + ex7.Message);
                            result.Result = false;
                            result.Description = "Exception: " + ex7.Message;
                        }
                        break;
                }
            }
            else
            {
                // Reached for any method, unknown ones included, whenever neither this call nor an
                // earlier one produced a DokanManager.
                LogUtil.LogError("[WindowsDriveMapper] DokanManager is not initialized");
                result.Result = false;
                result.Description = Localizer.T("DokanManagerNotInitialized");
            }
            // Shared exit for every command except DRIVEMGR_ENSURE_DOKAN2, which logged and
            // returned earlier.
            LogUtil.LogInfo($"[WindowsDriveMapper], command={method}, result={result.Result}");
            return JsonConvert.SerializeObject(result);
        }
    }
}
