/*
 * Results of mounting a drive and of repairing, installing and querying the Dokan driver service.
 * Their int values travel to the desktop app as FuncResult.status.
 */
namespace DokanFS
{
    public enum MountResult
    {
        Success = 0,
        Failed,
        MountError,
        NeedRestart,
        UpdateFailed,
        FileCopyFailed,
        ServiceCreationFailed,
        ServiceStartFailed,
        DriverInstallError,
        DriveLetterError
    }

    public enum DokanRepairResult
    {
        Success = 0,
        NeedRestart,
        UpdateFailed,
        FileCopyFailed,
        ServiceCreationFailed,
        ServiceStartFailed,
        Failed
    }

    public enum InstallDokanResult
    {
        Success = 0,
        FileCopyFailed,
        ServiceCreationFailed,
        ServiceStartFailed,
        Failed
    }

    public enum DokanServiceStatus
    {
        Running,
        Stopped,
        StopPending,
        StartPending,
        Unknown,
        Error,
        NotFound
    }
}
