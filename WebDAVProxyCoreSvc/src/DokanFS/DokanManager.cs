/*
 * Mounts cloud folders as local Windows drives through Dokan and keeps each mount's handles so it
 * can later be renamed, listed or unmounted. It also repairs the dokan2 driver service when a
 * mount reports a driver install error. A mount request comes from HandleCommand,
 * MountDrivesFromXML or a caller and goes into MountDrive, which normalizes the cloud path and
 * calls MountDriveInternal to build the instance, with retries on mount errors.
 * HandleDokanException maps any DokanException that still escapes to a MountResult, and for a
 * driver install error it tries one RepairDokan followed by one remount. RepairDokan works on the
 * service through sc commands and the registry in a fixed order: deletion flag, version check,
 * install, pending state, start. Successful mounts are kept in a shared list and given a drive
 * icon in the registry, and drive configuration is read from a per-customer XML file with a .bak
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using TALRORO.APILibrary.ViewModels;
using TALRORO.Common;
using TALRORO.Common.Util;
using DokanNet;
using Microsoft.Win32;
using CloudDriveSvc.Drives;

namespace DokanFS
{
    public class DokanManager
    {
        // Structure to hold drive information
        public struct DriveInfo
        {
            /// <summary>
            /// Used as the Dokan mount point exactly as given, such as M: or M:\; only the icon
            /// code strips a trailing colon and backslash from it.
            /// </summary>
            public string driveLetter;
            public string driveName;
            /// <summary>
            /// Root paths \ and \\ are kept as they are; any other path loses its trailing
            /// backslash in MountDrive before mounting.
            /// </summary>
            public string cloudPath;
            public string driveURL;
            public string driveType;
            /// <summary>
            /// Parsed as a long in MountDriveInternal; an empty or unparsable value falls back to
            /// the manager's custID, and ReadXML always fills it with custID.
            /// </summary>
            public string customerID;
            /// <summary>
            /// Only MountDrivesFromXML checks this flag; a direct MountDrive call mounts the drive
            /// whatever its value.
            /// </summary>
            public bool isEnabled;
            /// <summary>
            /// Passed to the mirror for this drive; a null value becomes an empty string at mount
            /// time.
            /// </summary>
            public string WindowSSID;
        }

        /// <summary>
        /// Default customer for mounts whose DriveInfo has no usable customerID, and the prefix of
        /// the XML configuration file name built in GetXMLDataPath.
        /// </summary>
        private long custID;
        /// <summary>
        /// When true, every mount adds DokanOptions.CurrentSession, so the drive is mounted for the
        /// current logon session only.
        /// </summary>
        private bool nonServiceMode;

        // Import SendMessageTimeout method to notify Windows Explorer about drive letter changes
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        // Import FindWindow method to locate Explorer window
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        // List of all mounted drives
        private List<(DokanInstance Instance, string MountPoint, string CloudPath, Dokan Dokan, Mirror MirrorInstance, string WindowSSID)> _dokanInstances = new List<(DokanInstance Instance, string MountPoint, string CloudPath, Dokan Dokan, Mirror MirrorInstance, string WindowSSID)>();

        /// <summary>
        /// Stores the two settings only; no drive is mounted and no XML is read until one of the
        /// public methods is called.
        /// </summary>
        public DokanManager(long _custID, bool _nonServiceMode = false)
        {
            custID = _custID;
            nonServiceMode = _nonServiceMode; // true only when run as console instead of service
        }

        /// <summary>
        /// Dispatches one console command; parts is the split input with the drive argument at
        /// index 1, and the switch compares command case-sensitively, so MOUNT falls to the default
        /// branch.
        /// </summary>
        public void HandleCommand(string command, string[] parts)
        {
            switch (command)
            {
                case "mount":
                    // A missing argument only logs the usage text and returns, so nothing is
                    // mounted or unmounted.
                    if (parts.Length < 2)
                    {
                        LogUtil.LogInfo("[DokanManager] - Usage: mount <drive>:");
                        return;
                    }

                    string mountPoint = parts[1];
                    // Mounts with an empty drive name and cloud path and ignores the MountResult,
                    // so a failure shows up only in the log.
                    MountDrive(mountPoint);
                    break;

                case "unmount":
                    if (parts.Length < 2)
                    {
                        LogUtil.LogInfo("[DokanManager] - Usage: unmount <drive>:");
                        return;
                    }

                    string unmountPoint = parts[1];
                    UnmountDrive(unmountPoint);
                    break;

                case "list":
                    ListMountedDrives();
                    break;

                case "exit":
                    LogUtil.LogInfo("[DokanManager] - Unmounting all drives...");
                    // Drives are unmounted before Environment.Exit so their Dokan objects are
                    // disposed and icon keys removed; Exit ends the process, so the break after it
                    // is never reached.
                    UnmountAllDrives();
                    LogUtil.LogInfo("[DokanManager] - Exiting...");
                    Environment.Exit(0);
                    break;

                default:
                    LogUtil.LogInfo("[DokanManager] - Unknown command. Type 'help' for usage.");
                    break;
            }
        }

        /// <summary>
        /// Packs the strings into a DriveInfo that has no customerID and no WindowSSID, so
        /// MountDriveInternal falls back to custID and an empty WindowSSID.
        /// </summary>
        public MountResult MountDrive(string mountPoint, string driveName = "", string cloudPath = "")
        {
            DriveInfo driveInfo = new DriveInfo();
            driveInfo.driveName = driveName;
            driveInfo.cloudPath = cloudPath;
            driveInfo.driveLetter = mountPoint;
            // Root paths \ and \\ are left alone; every other cloud path goes through
            // RemovePathBackslashAtEnd.
            if (driveInfo.cloudPath != @"\" && driveInfo.cloudPath != @"\\")
            {
                driveInfo.cloudPath = WebDAVProxyCore.Util.Utility.RemovePathBackslashAtEnd(driveInfo.cloudPath);
            }
            return MountDrive(driveInfo);
        }

        /// <summary>
        /// Public entry for a single mount that turns every exception into a MountResult, so
        /// callers never have to catch. DokanExceptions that escape MountDriveInternal go to
        /// HandleDokanException, which may repair the driver and remount; any other exception is
        /// logged and reported as Failed.
        /// </summary>
        public MountResult MountDrive(DriveInfo driveInfo)
        {
            try
            {
                // The same normalization runs here so DriveInfo callers such as MountDrivesFromXML
                // get it too; for a request from the string overload it runs a second time.
                if (driveInfo.cloudPath != @"\" && driveInfo.cloudPath != @"\\")
                {
                    driveInfo.cloudPath = WebDAVProxyCore.Util.Utility.RemovePathBackslashAtEnd(driveInfo.cloudPath);
                }
                return MountDriveInternal(driveInfo);
            }
            catch (DokanException ex)
            {
                return HandleDokanException(ex, driveInfo);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error mounting drive: " + ex.Message);
                return MountResult.Failed;
            }
        }

        /// <summary>
        /// Builds and registers one Dokan instance, making up to maxRetries attempts. Only a
        /// DokanException with status MountError is retried; other DokanExceptions and the last
        /// MountError are rethrown to MountDrive, and any other exception returns Failed at once.
        /// Trace: attempt 1 fails with MountError and retryCount becomes 1; after a one-second wait
        /// attempt 2 fails and retryCount becomes 2; after another wait attempt 3 fails, 2 &lt; 2
        /// is false, and the exception is rethrown. That is at most three attempts and two waits.
        /// </summary>
        private MountResult MountDriveInternal(DriveInfo driveInfo)
        {
            int maxRetries = 3;
            int retryCount = 0;
            bool success = false;
            string mountPoint = driveInfo.driveLetter;
            
            while (!success && retryCount < maxRetries)
            {
                try
                {
                    // If this is a retry, wait before trying again
                    if (retryCount > 0)
                    {
                        LogUtil.LogInfo($"[DokanManager] - Retrying mount operation ({retryCount}/{maxRetries}) for {mountPoint}");
                        // The sleep blocks the calling thread, so a request that fails three times
                        // with MountError spends about two seconds here before the exception
                        // leaves.
                        System.Threading.Thread.Sleep(1000); // Wait 1 second before retry
                    }

                    string driveName = driveInfo.driveName;
                    string cloudPath = driveInfo.cloudPath;
                    // The conversion runs on every attempt; the converted path is the one the
                    // mirror serves and the one stored in the list and shown by ListMountedDrives.
                    cloudPath = WebDAVProxyCore.Util.Utility.ConvertWellaNoSharePathToShortPath(cloudPath);
                    long driveCustID = custID;
                    // ReadXML fills customerID with custID, so drives loaded from XML also mount
                    // for this manager's customer; only callers that set a different parsable
                    // value change it.
                    if (!String.IsNullOrEmpty(driveInfo.customerID) && long.TryParse(driveInfo.customerID, out long otherCustID))
                    {
                        driveCustID = otherCustID;
                    }

                    LogUtil.LogInfo($"[DokanManager] - Mounting drive - MountPoint: {mountPoint}, DriveName: {driveName}, CloudPath: {cloudPath}, CustomerID: {driveCustID}");

                    // Create a new Dokan instance for this drive
                    var mirrorOperations = new UnsafeMirror(null, cloudPath, driveName, driveCustID, driveInfo.WindowSSID ?? string.Empty);
                    // Each drive gets its own Dokan object, which is stored with the instance and
                    // disposed on unmount, or disposed at once if Build fails; NullLogger discards
                    // Dokan's own log output.
                    var dokan = new Dokan(new DokanNet.Logging.NullLogger());
                    
                    // Create a DokanInstanceBuilder with the specific mount point
                    var instanceBuilder = new DokanInstanceBuilder(dokan)
                        .ConfigureOptions(options =>
                        {
                            options.MountPoint = mountPoint;
                            // MountManager registers the volume with the Windows mount manager; in
                            // console mode CurrentSession is added so the drive is visible only in
                            // the current logon session.
                            options.Options = DokanOptions.MountManager;
                            if (this.nonServiceMode)
                            {
                                options.Options |= DokanOptions.CurrentSession;
                            }
                        });
                    
                    // Build a new Dokan instance for this drive
                    DokanInstance instance;
                    // If Build throws, the Dokan object is disposed before rethrowing because
                    // nothing else holds it; the rethrown DokanException reaches the retry handler
                    // below.
                    try
                    {
                        instance = instanceBuilder.Build(mirrorOperations);
                    }
                    catch
                    {
                        dokan.Dispose();
                        throw;
                    }
                    
                    // Store the instance with its mount point and cloud path
                    _dokanInstances.Add((instance, mountPoint, cloudPath, dokan, mirrorOperations, driveInfo.WindowSSID ?? string.Empty));
                    
                    // Set the drive icon
                    SetDriveIcon(mountPoint);
                    
                    // By now the list entry is stored, including the mirror that RenameDrive
                    // changes later, and the icon keys are written; SetDriveIcon logs its own
                    // errors and never throws, so a missing icon does not fail the mount.
                    LogUtil.LogInfo("[DokanManager] - Successfully mounted to " + mountPoint);
                    success = true;
                    return MountResult.Success;
                }
                catch (DokanException ex)
                {
                    // Check if this is a mount error that should be retried
                    if (ex.ErrorStatus == DokanNet.DokanStatus.MountError && retryCount < maxRetries - 1)
                    {
                        LogUtil.LogInfo($"[DokanManager] - Mount error occurred, will retry ({retryCount + 1}/{maxRetries}): {ex.Message}");
                        retryCount++;
                        continue;
                    }
                    else
                    {
                        // Re-throw to be handled by the calling method
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside Dokan, such as an exception from the mirror constructor or
                    // the path conversion, are not retried and never reach HandleDokanException.
                    LogUtil.LogError("[DokanManager] - Error mounting drive: " + ex.Message);
                    return MountResult.Failed;
                }
            }
            
            // If we've exhausted all retries
            return MountResult.MountError;
        }
        /// <summary>
        /// Logs a DokanException and maps its status to a MountResult. Only DriverInstallError with
        /// a non-null driveInfo calls RepairDokan and, if that succeeds, one more
        /// MountDriveInternal. A failure there comes back through this method with null, so repair
        /// and remount happen at most once per MountDrive call. Example: repair returns Success,
        /// the remount throws DriverInstallError again, and the nested call logs it and returns
        /// DriverInstallError without repairing again.
        /// </summary>
        private MountResult HandleDokanException(DokanException ex, DriveInfo? driveInfo)
        {
            LogUtil.LogError("[DokanManager] - Error mounting drive: " + ex.Message);
            // Besides Success, only MountError, DriveLetterError and DriverInstallError keep their
            // own MountResult; every other status, including ones not listed, becomes Failed.
            switch (ex.ErrorStatus)
            {
                case DokanStatus.VersionError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Version error. The installed Dokan version is incompatible with this application.");
                    return MountResult.Failed;
                case DokanStatus.MountPointError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Mount point is invalid.");
                    return MountResult.Failed;
                case DokanStatus.MountError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Can't assign a drive letter or mount point. Probably already used by another volume.");
                    return MountResult.MountError;
                case DokanStatus.StartError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Something's wrong with the Dokan driver.");
                    return MountResult.Failed;
                case DokanStatus.DriverInstallError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Can't install the Dokan driver.");
                    
                    // If mount request is not null, try to repair Dokan
                    if (driveInfo != null)
                    {
                        LogUtil.LogInfo("[DokanManager] - Driver install error occurred, attempting to repair Dokan");
                        
                        // Get the current executable path to determine install folder
                        string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        // CopyDokanFiles looks for the driver file to copy in the driver subfolder
                        // of this folder.
                        string installFolder = Path.GetDirectoryName(executablePath);

                        DokanRepairResult repairResult = RepairDokan(installFolder);
                        // RepairDokan returns NeedRestart for a service marked for deletion, a
                        // service just deleted for an update, a pending or unreadable service
                        // state, or a stopped service that will not start; no remount is tried in
                        // those cases.
                        if (repairResult == DokanRepairResult.NeedRestart)
                        {
                            // need to restart the OS
                            return MountResult.NeedRestart;
                        }

                        if (repairResult == DokanRepairResult.Success)
                        {
                            LogUtil.LogInfo("[DokanManager] - Dokan repair successful, retrying mount");
                            try
                            {
                                // Runs the whole mount again, including its own three MountError
                                // attempts; a failure that is not a DokanException returns Failed
                                // from inside.
                                return MountDriveInternal(driveInfo.Value);
                            }
                            catch (DokanException retryEx)
                            {
                                return HandleDokanException(retryEx, null);
                            }
                        }
                        else
                        {
                            // Repair failures keep their specific reason in the MountResult;
                            // Failed or any other value becomes DriverInstallError.
                            switch (repairResult)
                            {
                                case DokanRepairResult.UpdateFailed:
                                    return MountResult.UpdateFailed;
                                case DokanRepairResult.FileCopyFailed:
                                    return MountResult.FileCopyFailed;
                                case DokanRepairResult.ServiceCreationFailed:
                                    return MountResult.ServiceCreationFailed;
                                case DokanRepairResult.ServiceStartFailed:
                                    return MountResult.ServiceStartFailed;
                                default:
                                    return MountResult.DriverInstallError;
                            }
                        }
                    }
                    // Reached only when driveInfo is null, which is the nested call made after a
                    // repair.
                    return MountResult.DriverInstallError;
                case DokanStatus.DriveLetterError:
                    LogUtil.LogError("[DokanManager] - Dokan error: Bad drive letter specified.");
                    return MountResult.DriveLetterError;
                case DokanStatus.Error:
                    LogUtil.LogError("[DokanManager] - Dokan error: General Dokan error occurred.");
                    return MountResult.Failed;
                // A Success status carried by an exception is passed through as Success.
                case DokanStatus.Success:
                    LogUtil.LogInfo("[DokanManager] - Dokan operation succeeded.");
                    return MountResult.Success;
                default:
                    LogUtil.LogError($"[DokanManager] - Dokan error with status: {ex.ErrorStatus}");                    
                    return MountResult.Failed;
            }
        }

        /// <summary>
        /// Brings the dokan2 service to a mountable state in a fixed order and stops at the first
        /// step it cannot finish; any exception becomes Failed. An outdated driver is handled over
        /// two runs. Example with an installed file version older than targetVersion: the first run
        /// stops and deletes dokan2 and returns NeedRestart. After a restart the service is
        /// missing, so step 1 copies the bundled dokan2.sys, creates and starts the service, and
        /// the run returns Success.
        /// </summary>
        public DokanRepairResult RepairDokan(string installFolder, string targetVersion = "2.3.1.1000")
        {
            try
            {
                LogUtil.LogInfo($"[DokanManager] - RepairDokan - start");

                // Step 0.1: Check for DeleteFlag - requires immediate restart
                bool hasDeleteFlag = CheckDeleteFlag();
                // A service with DeleteFlag is marked for deletion by Windows and cannot be
                // recreated or started until it is gone, so no further step is tried.
                if (hasDeleteFlag)
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan service has DeleteFlag, requires restart to repair");
                    return DokanRepairResult.NeedRestart;
                }

                // Step 0.2: Check version update only if service is registered
                bool updateNeeded = CheckDokanUpdateNeeded(targetVersion);
                // When the service is not registered the update step is skipped, because step 1
                // copies the bundled driver over the installed file anyway.
                if (updateNeeded && IsDokanServiceRegistered())
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan update is needed, performing update");
                    var updateResult = UpdateDokan(installFolder);
                    if (updateResult == DokanRepairResult.UpdateFailed)
                    {
                        LogUtil.LogInfo("[DokanManager] - Dokan update failed");
                        return DokanRepairResult.UpdateFailed;
                    }

                    if(updateResult == DokanRepairResult.NeedRestart)
                    {
                        LogUtil.LogInfo("[DokanManager] - Dokan update requires restart");
                        return DokanRepairResult.NeedRestart;
                    }
                }

                // Step 1: Check service registration and perform repair if needed
                if (!IsDokanServiceRegistered())
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan service not registered, installing service");
                    // InstallDokanService also starts the service, so on Success the stopped check
                    // below finds it started.
                    var installResult = InstallDokanService(installFolder);
                    if (installResult != InstallDokanResult.Success)
                    {
                        LogUtil.LogError($"[DokanManager] - Failed to install Dokan service: {installResult}");
                        
                        // Convert InstallDokanResult to DokanRepairResult
                        switch (installResult)
                        {
                            case InstallDokanResult.FileCopyFailed:
                                return DokanRepairResult.FileCopyFailed;
                            case InstallDokanResult.ServiceCreationFailed:
                                return DokanRepairResult.ServiceCreationFailed;
                            case InstallDokanResult.ServiceStartFailed:
                                return DokanRepairResult.ServiceStartFailed;
                            default:
                                // InstallDokanResult.Failed, which comes from an exception during
                                // install, and any other value become Failed.
                                return DokanRepairResult.Failed;
                        }
                    }
                }

                // Step 2: Check if the service is stopped
                if (IsNeedToStartOS())
                {
                    // IsNeedToStartOS treats pending, unknown and unreadable states as needing a
                    // restart; NotFound, Running and Stopped go on to the check below.
                    LogUtil.LogInfo("[DokanManager] - Dokan update requires restart");
                    return DokanRepairResult.NeedRestart;
                }

                // A stopped service gets one sc start attempt; if that fails, a restart is the
                // only remedy this method reports.
                if (IsDokanServiceStopped())
                {
                    // if service is stopped and can't start it, then we need to restart the OS
                    if (!StartDokanService())
                    {
                        LogUtil.LogInfo("[DokanManager] - Dokan update requires restart");
                        return DokanRepairResult.NeedRestart;
                    }
                }
                LogUtil.LogInfo("[DokanManager] - RepairDokan - completed successfully");
                return DokanRepairResult.Success;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error in RepairDokan: " + ex.Message);
                return DokanRepairResult.Failed;
            }
        }

        /// <summary>
        /// Reports true if the Dokan2 service key under HKLM has a DeleteFlag value of any type or
        /// content. Registry key names ignore case, so this is the same key as the dokan2 service
        /// used by the sc commands. A missing key, a missing value or any registry error gives
        /// false, so an unreadable registry lets RepairDokan carry on.
        /// </summary>
        private bool CheckDeleteFlag()
        {
            try
            {
                // Check if the Dokan2 service registry has DeleteFlag
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dokan2"))
                {
                    if (key != null)
                    {
                        object deleteFlag = key.GetValue("DeleteFlag");
                        if (deleteFlag != null)
                        {
                            LogUtil.LogInfo("[DokanManager] - DeleteFlag found in Dokan service registry");
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error checking DeleteFlag: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares targetVersionStr with the FileVersion of %windir%\System32\drivers\dokan2.sys
        /// using System.Version ordering. An unparsable target, a missing driver file or an
        /// unparsable file version all give false; only an exception gives true. Example: target
        /// 2.3.1.1000 against file version 2.3.0.1000 differs first in the third component, 1 &gt;
        /// 0, so the result is true; equal versions give false.
        /// </summary>
        private bool CheckDokanUpdateNeeded(string targetVersionStr)
        {
            try
            {
                LogUtil.LogInfo("[DokanManager] - Checking if Dokan update is needed, target version: " + targetVersionStr);
                
                // Parse target version
                if (!Version.TryParse(targetVersionStr, out Version targetVersion))
                {
                    LogUtil.LogInfo("[DokanManager] - Failed to parse target version: " + targetVersionStr);
                    return false; // Cannot determine, assume no update needed
                }

                // Check the version of installed dokan2.sys file
                string windir = Environment.GetEnvironmentVariable("windir");
                string targetFile = Path.Combine(windir, "System32", "drivers", "dokan2.sys");
                
                if (!File.Exists(targetFile))
                {
                    LogUtil.LogInfo("[DokanManager] - DOKAN driver file not found");
                    return false;
                }
                
                var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(targetFile);
                // FileVersion is null when the file has no version resource; TryParse then fails
                // and no update is reported.
                string? fileVersionStr = fileInfo.FileVersion;
                
                LogUtil.LogInfo("[DokanManager] - Installed DOKAN version: " + fileVersionStr);
                    

                if (!Version.TryParse(fileVersionStr, out Version? installedVersion))
                {
                    LogUtil.LogInfo("[DokanManager] - Failed to parse file version: " + fileVersionStr);
                    return false;
                }

                // If target version is greater than installed version, update is needed
                bool updateNeeded = targetVersion > installedVersion;
                LogUtil.LogInfo($"[DokanManager] - Dokan update needed: {updateNeeded}");
                return updateNeeded;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error checking Dokan version: " + ex.Message);
                return true; // If we can't determine the version, assume an update is needed
            }
        }

        /// <summary>
        /// Only removes the current service by running cmd /c sc stop dokan2 and then sc delete
        /// dokan2; the driver file is replaced later by InstallDokanService, once a later
        /// RepairDokan finds the service missing. The stop's exit code is only logged, so a service
        /// that is already stopped does not block the delete. A delete exit code of 0 gives
        /// NeedRestart; any other code or an exception gives UpdateFailed.
        /// </summary>
        private DokanRepairResult UpdateDokan(string installFolder)
        {
            try
            {
                LogUtil.LogInfo("[DokanManager] - UpdateDokan - start (uninstall only)");

                // Stop the dokan2 service
                string stopCommand = "sc stop dokan2";
                LogUtil.LogInfo("[DokanManager] - Executing: " + stopCommand);
                // WaitForExit has no timeout, so this call blocks until sc finishes.
                using var stopProcess = System.Diagnostics.Process.Start("cmd.exe", "/c " + stopCommand);
                stopProcess.WaitForExit();
                LogUtil.LogInfo($"[DokanManager] - Stop dokan2 service completed with exit code: {stopProcess.ExitCode}");

                // Delete the dokan2 service
                string deleteCommand = "sc delete dokan2";
                LogUtil.LogInfo("[DokanManager] - Executing: " + deleteCommand);
                using var deleteProcess = System.Diagnostics.Process.Start("cmd.exe", "/c " + deleteCommand);
                deleteProcess.WaitForExit();
                int deleteResult = deleteProcess.ExitCode;
                LogUtil.LogInfo($"[DokanManager] - Delete dokan2 service completed with exit code: {deleteResult}");
                if (deleteResult == 0)
                {
                    LogUtil.LogInfo("[DokanManager] - UpdateDokan - uninstall completed, requires restart for installation");
                    return DokanRepairResult.NeedRestart; // indicate restart needed
                }
                else
                {
                    LogUtil.LogInfo("[DokanManager] - Failed to delete dokan2 service");
                    return DokanRepairResult.UpdateFailed;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error in UpdateDokan: " + ex.Message);
                return DokanRepairResult.UpdateFailed;
            }
        }

        /// <summary>
        /// Copies installFolder\driver\dokan2.sys over %windir%\System32\drivers\dokan2.sys,
        /// replacing any existing file. It returns false when the source file is missing or
        /// File.Copy throws, for example on a locked target or missing rights to the drivers
        /// folder; for a thrown error the full exception text is logged as well.
        /// </summary>
        private bool CopyDokanFiles(string installFolder)
        {
            try
            {
                LogUtil.LogInfo($"[DokanManager] - CopyDokanFiles - start");

                // Copy dokan2.sys from installFolder/driver to Windows System32 drivers
                string driverFolder = Path.Combine(installFolder, "driver");
                string sourceFile = Path.Combine(driverFolder, "dokan2.sys");
                string windir = Environment.GetEnvironmentVariable("windir");
                string systemDriversPath = Path.Combine(windir, "System32", "drivers");
                string targetFile = Path.Combine(systemDriversPath, "dokan2.sys");
                
                if (!File.Exists(sourceFile))
                {
                    LogUtil.LogInfo("[DokanManager] - Source file does not exist: " + sourceFile);
                    return false;
                }
                
                LogUtil.LogInfo("[DokanManager] - Copying from " + sourceFile + " to " + targetFile);
                File.Copy(sourceFile, targetFile, true);
                LogUtil.LogInfo("[DokanManager] - CopyDokanFiles completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - CopyDokanFiles failed: " + ex.Message);
                LogUtil.LogError("[DokanManager] - Exception details: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies the driver, registers it as the dokan2 service with sc create, writes an
        /// Installed=1 marker under HKLM SOFTWARE, then starts the service. Results: a failed copy
        /// gives FileCopyFailed, a nonzero sc create exit code gives ServiceCreationFailed, a
        /// failed start gives ServiceStartFailed, and an exception gives Failed.
        /// </summary>
        private InstallDokanResult InstallDokanService(string installFolder)
        {
            try
            {
                LogUtil.LogInfo($"[DokanManager] - InstallDokanService - start");

                // Copy files first with error handling
                bool copySuccess = CopyDokanFiles(installFolder);
                if (!copySuccess)
                {
                    LogUtil.LogError("[DokanManager] - Failed to copy Dokan files, skipping service installation");
                    return InstallDokanResult.FileCopyFailed;
                }

                // Create the dokan2 service
                string windir = Environment.GetEnvironmentVariable("windir");
                string driverPath = Path.Combine(windir, "System32", "drivers", "dokan2.sys");
                // sc needs a space after each name= option; type= filesys registers a file system
                // driver and start= demand starts it only on request, so it is started explicitly
                // below.
                string createArguments = $"create dokan2 binPath= \"{driverPath}\" type= filesys start= demand error= normal DisplayName= Dokan2";
                string createCommand = "sc " + createArguments;
                LogUtil.LogInfo("[DokanManager] - Executing: " + createCommand);
                // Unlike the other sc calls in this class, sc.exe runs directly with these
                // arguments instead of through cmd /c; createCommand exists only for the log line.
                using var createProcess = System.Diagnostics.Process.Start("sc.exe", createArguments);
                createProcess.WaitForExit();
                LogUtil.LogInfo($"[DokanManager] - InstallDokanService completed with exit code: {createProcess.ExitCode}");

                if (createProcess.ExitCode == 0)
                {
                    // Add Installed=1 to registry
                    try
                    {
                        // CreateSubKey opens the key if it already exists, so a repeated install
                        // only rewrites the DWORD.
                        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WellaNo\DCD"))
                        {
                            if (key != null)
                            {
                                key.SetValue("Installed", 1, RegistryValueKind.DWord);
                                LogUtil.LogInfo("[DokanManager] - Added Installed=1 to HKEY_LOCAL_MACHINE\\SOFTWARE\\WellaNo\\DCD");
                            }
                        }
                    }
                    catch (Exception regEx)
                    {
                        LogUtil.LogInfo("[DokanManager] - Failed to add Installed registry key: " + regEx.Message);
                        // Don't fail the entire process if registry operation fails
                    }

                    // Step 2: Start the dokan2 service
                    bool startResult = StartDokanService();
                    if (!startResult)
                    {
                        LogUtil.LogError("[DokanManager] - Failed to start Dokan service");
                        return InstallDokanResult.ServiceStartFailed;
                    }

                    return InstallDokanResult.Success;
                }
                else
                {
                    LogUtil.LogError($"[DokanManager] - Service creation failed with exit code: {createProcess.ExitCode}");
                    return InstallDokanResult.ServiceCreationFailed;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - InstallDokanService failed: " + ex.Message);
                return InstallDokanResult.Failed;
            }
        }

        /// <summary>
        /// Returns true at once for a service that is already running, because sc start on a
        /// running service exits with a nonzero code and would count as a failure here. Otherwise
        /// it runs cmd /c sc start dokan2 and reports success only for exit code 0; an exception
        /// gives false.
        /// </summary>
        public bool StartDokanService()
        {
            try
            {
                LogUtil.LogInfo($"[DokanManager] - StartDokanService - start");

                // Check if service is already running before attempting to start
                var currentStatus = GetDokanServiceStatus();
                if (currentStatus == DokanServiceStatus.Running)
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service is already running, skipping start");
                    return true;
                }

                // Start the dokan2 service
                string startCommand = "sc start dokan2";
                LogUtil.LogInfo("[DokanManager] - Executing: " + startCommand);
                using var startProcess = System.Diagnostics.Process.Start("cmd.exe", "/c " + startCommand);
                startProcess.WaitForExit();
                LogUtil.LogInfo($"[DokanManager] - StartDokanService completed with exit code: {startProcess.ExitCode}");
                return startProcess.ExitCode == 0;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - StartDokanService failed: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Runs sc query dokan2 with output redirected and no window, and treats exit code 0 as
        /// registered. The output is read to the end before WaitForExit so a full pipe cannot stall
        /// the child, but its text is not examined. An exception returns false, which RepairDokan
        /// treats as not registered and answers by installing.
        /// </summary>
        private bool IsDokanServiceRegistered()
        {
            try
            {
                // Check if dokan2 service exists using sc query command
                string statusCommand = "sc query dokan2";
                LogUtil.LogInfo("[DokanManager] - Checking if dokan2 service exists: " + statusCommand);
                
                var startInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + statusCommand)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                
                using var process = new System.Diagnostics.Process();
                process.StartInfo = startInfo;
                process.Start();
                
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                
                // If exit code is 0, the service exists
                bool serviceExists = process.ExitCode == 0;
                LogUtil.LogInfo($"[DokanManager] - Dokan2 service exists: {serviceExists}, exit code: {process.ExitCode}");
                
                return serviceExists;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error checking dokan2 service: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the same sc query but returns true only when the query succeeds and the output
        /// contains both STATE and STOPPED. A missing service, a failed query or an exception gives
        /// false, so RepairDokan does not try to start a service the query cannot see.
        /// </summary>
        public bool IsDokanServiceStopped()
        {
            try
            {
                // Check if dokan2 service is stopped using sc query command
                string statusCommand = "sc query dokan2";
                LogUtil.LogInfo("[DokanManager] - Checking if dokan2 service is stopped: " + statusCommand);
                
                var startInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + statusCommand)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                
                using var process = new System.Diagnostics.Process();
                process.StartInfo = startInfo;
                process.Start();
                
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                
                // If the service doesn't exist, exit code will be non-zero
                if (process.ExitCode != 0)
                {
                    LogUtil.LogInfo($"[DokanManager] - Dokan2 service does not exist or query failed, exit code: {process.ExitCode}");
                    return false;
                }
                
                // Parse the output to check if the service state is "STOPPED"
                // Look for the "STATE" field which contains the service state
                bool serviceStopped = output.Contains("STATE") && output.Contains("STOPPED");
                LogUtil.LogInfo($"[DokanManager] - Dokan2 service is stopped: {serviceStopped}");
                
                return serviceStopped;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error checking dokan2 service state: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// StopPending, StartPending, Unknown and Error return true; Running, Stopped and NotFound
        /// return false.
        /// </summary>
        private bool IsNeedToStartOS()
        {
            var serviceStatus = GetDokanServiceStatus();
            return serviceStatus == DokanServiceStatus.StopPending || serviceStatus == DokanServiceStatus.StartPending ||
                   serviceStatus == DokanServiceStatus.Unknown || serviceStatus == DokanServiceStatus.Error;
        }

        /// <summary>
        /// Classifies the output of sc query dokan2. A nonzero exit code gives NotFound without
        /// looking at the text. Otherwise the first of RUNNING, STOPPED, STOP_PENDING and
        /// START_PENDING found anywhere in the output wins, no match gives Unknown, and an
        /// exception gives Error. Example: a STATE line reading RUNNING returns Running before the
        /// other tests run.
        /// </summary>
        private DokanServiceStatus GetDokanServiceStatus()
        {
            try
            {
                // Check dokan2 service status using sc query command
                string statusCommand = "sc query dokan2";
                LogUtil.LogInfo("[DokanManager] - Checking dokan2 service status: " + statusCommand);
                
                var startInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + statusCommand)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                
                using var process = new System.Diagnostics.Process();
                process.StartInfo = startInfo;
                process.Start();
                
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                
                // The full query output is logged on every call, including the calls from
                // StartDokanService and IsNeedToStartOS during a repair.
                LogUtil.LogInfo("[DokanManager] - Dokan2 service query output: " + output);
                
                // If exit code is not 0, the service doesn't exist
                if (process.ExitCode != 0)
                {
                    LogUtil.LogInfo($"[DokanManager] - Dokan2 service does not exist or query failed, exit code: {process.ExitCode}");
                    return DokanServiceStatus.NotFound;
                }
                
                // Parse the output to get the service state
                if (output.Contains("RUNNING"))
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service status: RUNNING");
                    return DokanServiceStatus.Running;
                }
                else if (output.Contains("STOPPED"))
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service status: STOPPED");
                    return DokanServiceStatus.Stopped;
                }
                else if (output.Contains("STOP_PENDING"))
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service status: STOP_PENDING");
                    return DokanServiceStatus.StopPending;
                }
                else if (output.Contains("START_PENDING"))
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service status: START_PENDING");
                    return DokanServiceStatus.StartPending;
                }
                else
                {
                    LogUtil.LogInfo("[DokanManager] - Dokan2 service status: Unknown");
                    return DokanServiceStatus.Unknown;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error getting dokan2 service status: " + ex.Message);
                return DokanServiceStatus.Error;
            }
        }

        /// <summary>
        /// Disposes the DokanInstance, which takes the drive down, then its Dokan object, then
        /// removes the list entry and the icon keys. If either Dispose throws, the catch logs it
        /// and the entry and icon keys stay in place.
        /// </summary>
        public void UnmountDrive(string mountPoint)
        {
            // Mount points match ignoring case, so m: finds M:, but M: does not match M:\. Entries
            // are added without a duplicate check, so Find returns the first match. On a list of
            // value tuples Find returns a default tuple when nothing matches, which is why a null
            // Instance means not mounted.
            var driveEntry = _dokanInstances.Find(item => item.MountPoint.Equals(mountPoint, StringComparison.OrdinalIgnoreCase));
            if (driveEntry.Instance == null)
            {
                LogUtil.LogInfo("[DokanManager] - Drive " + mountPoint + " is not mounted");
                return;
            }

            try
            {
                LogUtil.LogInfo("[DokanManager] - Unmounting " + mountPoint + "...");
                driveEntry.Instance.Dispose();
                driveEntry.Dokan.Dispose();
                _dokanInstances.Remove(driveEntry);
                
                // Remove drive icon
                RemoveDriveIcon(mountPoint);
                
                LogUtil.LogInfo("[DokanManager] - Successfully unmounted " + mountPoint);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error unmounting drive: " + ex.Message);
            }
        }

        /// <summary>
        /// Changes only DriveName on the stored mirror object; the mount itself, the XML file and
        /// the icon keys stay as they were. An unknown letter is logged and ignored.
        /// </summary>
        public void RenameDrive(string driveLetter, string newName)
        {
            try
            {
                LogUtil.LogInfo($"[DokanManager] - Renaming drive {driveLetter} to {newName}...");
                
                var driveEntry = _dokanInstances.Find(item => item.MountPoint.Equals(driveLetter, StringComparison.OrdinalIgnoreCase));
                if (driveEntry.Instance == null)
                {
                    LogUtil.LogInfo("[DokanManager] - Drive " + driveLetter + " is not mounted");
                    return;
                }

                // Update the drive name in the Mirror instance
                if (driveEntry.MirrorInstance != null)
                {
                    driveEntry.MirrorInstance.DriveName = newName;
                    LogUtil.LogInfo("[DokanManager] - Updated drive name in Mirror instance to " + newName);
                }

                LogUtil.LogInfo("[DokanManager] - Drive " + driveLetter + " renamed to " + newName);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error renaming drive: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to the log, not the console, in the order the drives were mounted, showing the
        /// converted cloud path stored at mount time.
        /// </summary>
        public void ListMountedDrives()
        {
            if (_dokanInstances.Count == 0)
            {
                LogUtil.LogInfo("[DokanManager] - No drives mounted");
                return;
            }

            LogUtil.LogInfo("[DokanManager] - Mounted drives:");
            foreach (var driveEntry in _dokanInstances)
            {
                // A null MirrorInstance gives an empty name in the log line.
                string driveName = driveEntry.MirrorInstance != null ? driveEntry.MirrorInstance.DriveName : "";
                LogUtil.LogInfo($"[DokanManager] - - {driveEntry.MountPoint}: {driveEntry.CloudPath} (Name: {driveName})");
            }
        }

        /// <summary>
        /// Loops over a ToList copy and clears the list once at the end, so every entry is dropped
        /// even if its Dispose throws. An error on one drive is logged and the rest are still
        /// unmounted, but that drive's icon keys stay because RemoveDriveIcon is skipped for it.
        /// </summary>
        public void UnmountAllDrives()
        {
            foreach (var driveEntry in _dokanInstances.ToList())
            {
                try
                {
                    LogUtil.LogInfo("[DokanManager] - Unmounting " + driveEntry.MountPoint + "...");
                    driveEntry.Instance.Dispose();
                    driveEntry.Dokan.Dispose();
                    
                    // Remove drive icon
                    RemoveDriveIcon(driveEntry.MountPoint);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("[DokanManager] - Error unmounting " + driveEntry.MountPoint + ": " + ex.Message);
                }
            }

            _dokanInstances.Clear();
        }

        /// <summary>
        /// Stores the icon path as the default value of a DefaultIcon subkey under the drive letter
        /// key. It uses HKLM DriveIcons when that key opens for writing, and otherwise writes a
        /// similar entry under HKCU Software\Classes\Applications\Explorer.exe\Drives. A missing
        /// icon file returns before any registry change, and every exception is logged, never
        /// thrown. Example: M:\ becomes M, giving ...\DriveIcons\M\DefaultIcon set to the icon
        /// path.
        /// </summary>
        public void SetDriveIcon(string driveLetter, string iconPath = @"C:\Program Files\WellaNo\Cloud Drive\Icon.ico")
        {
            try
            {
                // Use the executable directory if no icon path is provided
                if (string.IsNullOrEmpty(iconPath))
                {
                    // Get the current executable path
                    string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Reached only when a caller passes null or an empty string, since the
                    // parameter otherwise defaults to a fixed path.
                    string currentDirectory = Path.GetDirectoryName(executablePath);
                    iconPath = Path.Combine(currentDirectory, "Icon.ico");
                }

                // Check if icon file exists
                if (!File.Exists(iconPath))
                {
                    LogUtil.LogError("[DokanManager] - Icon file not found: " + iconPath);
                    return;
                }

                // Remove trailing backslash and colon from drive letter if present
                string cleanDriveLetter = driveLetter.TrimEnd('\\', ':');

                // First try writing to HKEY_LOCAL_MACHINE
                bool useLocalMachine = true;
                try
                {
                    // Opening the parent DriveIcons key writable is the permission probe; a null
                    // result, which means the key does not exist, also switches to HKCU.
                    using (RegistryKey testKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons", true))
                    {
                        if (testKey == null)
                        {
                            useLocalMachine = false;
                            LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE denied, using HKEY_CURRENT_USER instead");
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    useLocalMachine = false;
                    LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE denied, using HKEY_CURRENT_USER instead");
                }
                catch (Exception ex)
                {
                    useLocalMachine = false;
                    LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE failed: " + ex.Message + ", using HKEY_CURRENT_USER instead");
                }

                // Use appropriate registry hive and path
                RegistryKey baseKey = useLocalMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                // The HKCU fallback uses a different path, not just a different hive.
                string driveIconsPath = useLocalMachine 
                    ? @"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + cleanDriveLetter
                    : @"Software\Classes\Applications\Explorer.exe\Drives\" + cleanDriveLetter;

                // Create registry key for the drive
                using (RegistryKey key = baseKey.CreateSubKey(driveIconsPath, true))
                {
                    if (key != null)
                    {
                        // Create DefaultIcon subkey and set a default value (empty string)
                        using (RegistryKey iconKey = key.CreateSubKey("DefaultIcon", true))
                        {
                            if (iconKey != null)
                            {
                                // Set the default value to the icon path
                                iconKey.SetValue("", iconPath);
                                LogUtil.LogInfo("[DokanManager] - Set icon for drive " + cleanDriveLetter + " to: " + iconPath);
                            }
                        }
                        
                        // Create WellaNo subkey and set a default value (empty string) - only for LocalMachine
                        if (useLocalMachine)
                        {
                            // A marker subkey with an empty default value is added only under
                            // HKLM; RemoveDriveIcon deletes it in either hive and ignores it when
                            // absent.
                            using (RegistryKey wellaNoKey = key.CreateSubKey("WellaNo", true))
                            {
                                if (wellaNoKey != null)
                                {
                                    // Set the default value to empty string
                                    wellaNoKey.SetValue("", "");
                                    LogUtil.LogInfo("[DokanManager] - Created WellaNo key for drive " + cleanDriveLetter);
                                }
                            }
                        }
                    }

                    // Notify Explorer to refresh icons
                    RefreshExplorer();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error setting drive icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Reverses SetDriveIcon. It picks the hive with the same probe, deletes the DefaultIcon
        /// and marker subtrees under the drive key, then deletes the drive key itself if no subkeys
        /// or values remain. The probe runs again here, so if access rights changed since the icon
        /// was set, the other hive is cleaned and the original entry stays.
        /// </summary>
        public void RemoveDriveIcon(string driveLetter)
        {
            try
            {
                // Remove trailing backslash and colon from drive letter if present
                string cleanDriveLetter = driveLetter.TrimEnd('\\', ':');

                // First try deleting from HKEY_LOCAL_MACHINE
                bool useLocalMachine = true;
                try
                {
                    using (RegistryKey testKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons", true))
                    {
                        if (testKey == null)
                        {
                            useLocalMachine = false;
                            LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE denied, using HKEY_CURRENT_USER instead");
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    useLocalMachine = false;
                    LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE denied, using HKEY_CURRENT_USER instead");
                }
                catch (Exception ex)
                {
                    useLocalMachine = false;
                    LogUtil.LogError("[DokanManager] - Access to HKEY_LOCAL_MACHINE failed: " + ex.Message + ", using HKEY_CURRENT_USER instead");
                }

                // Use appropriate registry hive and path
                string basePath = useLocalMachine 
                    ? @"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons"
                    : @"Software\Classes\Applications\Explorer.exe\Drives";
                string driveIconsPath = $@"{basePath}\{cleanDriveLetter}";
                RegistryKey baseKey = useLocalMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;

                // Delete the drive icon registry key
                using (RegistryKey key = baseKey.OpenSubKey(driveIconsPath, true))
                {
                    // DeleteSubKeyTree with false does not throw for a missing subkey, so the two
                    // log lines below are written whether or not anything was removed.
                    if (key != null)
                    {
                        // Delete DefaultIcon subkey
                        key.DeleteSubKeyTree("DefaultIcon", false);
                        LogUtil.LogInfo("[DokanManager] - Removed icon for drive " + cleanDriveLetter);
                        
                        // Delete WellaNo subkey (only exists in LocalMachine)
                        key.DeleteSubKeyTree("WellaNo", false);
                        LogUtil.LogInfo("[DokanManager] - Removed WellaNo key for drive " + cleanDriveLetter);
                    }
                }

                // Also try to delete the parent drive key if it's empty
                using (RegistryKey parentKey = baseKey.OpenSubKey(basePath, true))
                {
                    if (parentKey != null)
                    {
                        var subKeyNames = parentKey.GetSubKeyNames();
                        // The emptiness check leaves alone a drive key that still holds other
                        // values or subkeys; DeleteSubKey would throw if subkeys remained.
                        if (subKeyNames.Contains(cleanDriveLetter))
                        {
                            using (RegistryKey driveKey = parentKey.OpenSubKey(cleanDriveLetter))
                            {
                                if (driveKey != null && driveKey.SubKeyCount == 0 && driveKey.ValueCount == 0)
                                {
                                    parentKey.DeleteSubKey(cleanDriveLetter);
                                    LogUtil.LogInfo("[DokanManager] - Deleted empty drive key for " + cleanDriveLetter);
                                }
                            }
                        }
                    }
                }

                // Notify Explorer to refresh icons
                RefreshExplorer();
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error removing drive icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Called by SetDriveIcon and RemoveDriveIcon after each change to the icon registry keys.
        /// </summary>
        private void RefreshExplorer()
        {
        }

        /// <summary>
        /// Builds cacheRoot\Data\&lt;custID&gt;DriveRecord.xml and creates the Data folder if it is
        /// missing. Example: custID 42 gives ...\Data\42DriveRecord.xml.
        /// </summary>
        private string GetXMLDataPath()
        {
            // Get the cache root path
            string dataPath = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            
            // Create the directory if it doesn't exist
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }
            
            // Set the file path for drive configuration
            dataPath = Path.Combine(dataPath, custID.ToString() + "DriveRecord.xml");
            
            return dataPath;
        }

        /// <summary>
        /// Parses /Drives/Drive elements into DriveInfo values, reading readingPath or, when that
        /// is null or empty, this customer's file. A missing file, an XML load error or a file with
        /// no Drive elements all fall back to ReadBakXML on the same path with .bak added.
        /// </summary>
        public List<DriveInfo> ReadXML(string readingPath = "")
        {
            String _filePath = "";
            List<DriveInfo> drives = new List<DriveInfo>();

            if (String.IsNullOrEmpty(readingPath))
            {
                _filePath = GetXMLDataPath();
            }
            else
            {
                _filePath = readingPath;
            }

            if (!System.IO.File.Exists(_filePath))
            {
                LogUtil.LogError("[DokanManager] - ReadXML(), config file does not exist; config file path=" + _filePath);
                return ReadBakXML(_filePath);
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(_filePath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"[DokanManager] - {ex.Message} {ex.StackTrace}, config file path={_filePath}");
                return ReadBakXML(_filePath);
            }

            XmlNodeList driveNodes = xmlDoc.SelectNodes("/Drives/Drive");

            foreach (XmlNode driveNode in driveNodes)
            {
                // Missing child elements become empty strings, except DriveType, which stays null.
                string? driveLetter = driveNode.SelectSingleNode("DriveLetter")?.InnerText;
                string? driveName = driveNode.SelectSingleNode("DriveName")?.InnerText;
                string? cloudPath = driveNode.SelectSingleNode("CloudPath")?.InnerText;
                string? driveURL = driveNode.SelectSingleNode("DriveURL")?.InnerText;
                string? driveType = driveNode.SelectSingleNode("DriveType")?.InnerText;
                XmlNode? isEnabledNode = driveNode.SelectSingleNode("IsEnabled");
                bool isEnabled = true; // default to true for backward compatibility
                // A missing, empty or unparsable IsEnabled keeps the default true; bool.TryParse
                // accepts True or false in any letter case.
                if (isEnabledNode != null && !string.IsNullOrEmpty(isEnabledNode.InnerText))
                {
                    if (bool.TryParse(isEnabledNode.InnerText, out bool parsedEnabled))
                    {
                        isEnabled = parsedEnabled;
                    }
                }
                // Read WindowSSID from XML, default to empty string if not found
                XmlNode? windowSSIDNode = driveNode.SelectSingleNode("WindowSSID");
                string windowSSID = windowSSIDNode?.InnerText ?? string.Empty;

                // customerID is always this manager's custID, whatever the file holds, so
                // MountDriveInternal mounts these drives for this customer.
                DriveInfo driveInfo = new DriveInfo
                {
                    driveLetter = driveLetter ?? "",
                    driveName = driveName ?? "",
                    cloudPath = cloudPath ?? "",
                    driveURL = driveURL ?? "",
                    driveType = driveType,
                    customerID = custID.ToString(),
                    isEnabled = isEnabled,
                    WindowSSID = windowSSID ?? string.Empty
                };

                drives.Add(driveInfo);
            }

            // A file that loads but has no Drive elements, such as one holding only an empty
            // Drives element, is treated like a broken file.
            if (drives.Count == 0)
            {
                return ReadBakXML(_filePath);
            }

            return drives;
        }

        /// <summary>
        /// Parses originalPath + .bak the same way ReadXML parses the main file, with no further
        /// fallback: a missing or unloadable backup gives an empty list, and so does a backup with
        /// no Drive elements. Neither method writes either file.
        /// </summary>
        private List<DriveInfo> ReadBakXML(string originalPath)
        {
            string _bakPath = originalPath + ".bak";
            List<DriveInfo> drives = new List<DriveInfo>();
            if (!System.IO.File.Exists(_bakPath))
            {
                LogUtil.LogError("[DokanManager] - ReadBakXML(), backup config file does not exist; backup file path=" + _bakPath);
                return drives;
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(_bakPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"[DokanManager] - {ex.Message} {ex.StackTrace}, backup config file path={_bakPath}");
                return drives;
            }

            XmlNodeList driveNodes = xmlDoc.SelectNodes("/Drives/Drive");

            foreach (XmlNode driveNode in driveNodes)
            {
                string? driveLetter = driveNode.SelectSingleNode("DriveLetter")?.InnerText;
                string? driveName = driveNode.SelectSingleNode("DriveName")?.InnerText;
                string? cloudPath = driveNode.SelectSingleNode("CloudPath")?.InnerText;
                string? driveURL = driveNode.SelectSingleNode("DriveURL")?.InnerText;
                string? driveType = driveNode.SelectSingleNode("DriveType")?.InnerText;
                XmlNode? isEnabledNode = driveNode.SelectSingleNode("IsEnabled");
                bool isEnabled = true; // default to true for backward compatibility
                if (isEnabledNode != null && !string.IsNullOrEmpty(isEnabledNode.InnerText))
                {
                    if (bool.TryParse(isEnabledNode.InnerText, out bool parsedEnabled))
                    {
                        isEnabled = parsedEnabled;
                    }
                }
                // Read WindowSSID from XML, default to empty string if not found
                XmlNode? windowSSIDNode = driveNode.SelectSingleNode("WindowSSID");
                string windowSSID = windowSSIDNode?.InnerText ?? string.Empty;

                DriveInfo driveInfo = new DriveInfo
                {
                    driveLetter = driveLetter ?? "",
                    driveName = driveName ?? "",
                    cloudPath = cloudPath ?? "",
                    driveURL = driveURL ?? "",
                    driveType = driveType,
                    customerID = custID.ToString(),
                    isEnabled = isEnabled,
                    WindowSSID = windowSSID ?? string.Empty
                };

                drives.Add(driveInfo);
            }
            return drives;
        }

        private static readonly object _mountLock = new object();

        // Method to mount all drives from the XML configuration
        public void MountDrivesFromXML(string WindowSSID)
        {
            // Repairs the driver, reads the configuration and mounts every enabled drive that has
            // a letter. The whole run sits in one try, so an exception from ReadXML, such as one
            // from creating the Data folder, stops all mounting and is only logged.
            try
            {
                LogUtil.LogInfo("[DokanManager] - Reading drive configuration from XML...");
                
                // Get the current executable path to determine install folder
                string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string installFolder = Path.GetDirectoryName(executablePath);
                // RepairDokan runs before any mount and its result is ignored; a failed repair
                // shows up later as mount failures, and MountDrive may still attempt its own
                // repair on DriverInstallError.
                RepairDokan(installFolder);

                List<DriveInfo> drives = ReadXML();

                if (drives.Count == 0)
                {
                    LogUtil.LogInfo("[DokanManager] - No drives found in configuration.");
                    return;
                }

                LogUtil.LogInfo($"[DokanManager] - Found {drives.Count} drives in configuration.");

                foreach (DriveInfo driveInfo in drives)
                {
                    // Entries with an empty letter are logged and skipped before the enabled check
                    // is made.
                    if (!string.IsNullOrEmpty(driveInfo.driveLetter))
                    {
                        // Skip disabled drives
                        if (!driveInfo.isEnabled)
                        {
                            LogUtil.LogInfo($"[DokanManager] - Skipping disabled drive {driveInfo.driveLetter} ({driveInfo.driveName})...");
                            continue;
                        }

                        LogUtil.LogInfo($"[DokanManager] - Mounting drive {driveInfo.driveLetter} ({driveInfo.driveName})...");
                        // DriveInfo is a struct, so this copy takes the WindowSSID argument while
                        // the entry in drives keeps the value read from XML; every drive mounted
                        // in this run gets the same argument value.
                        var mountDriveInfo = driveInfo;
                        mountDriveInfo.WindowSSID = WindowSSID;
                        // MountDrive catches its own exceptions and the result is ignored here, so
                        // one failing drive does not stop the loop.
                        MountDrive(mountDriveInfo);
                    }
                    else
                    {
                        LogUtil.LogInfo("[DokanManager] - Skipping drive with empty drive letter: " + driveInfo.driveName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[DokanManager] - Error mounting drives from XML: " + ex.Message);
            }
        }
    }
}
