/*
 * Win32 error codes that the drive's file system maps to NT status codes (DokanNet names no such
 * class of its own).
 */
namespace DokanNet
{
    /// <summary>
    /// Only the nine codes here have their own status; the switch below decides each mapping.
    /// </summary>
    public static class WinError
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_SHARING_VIOLATION = 32;
        public const int ERROR_LOCK_VIOLATION = 33;
        public const int ERROR_FILE_EXISTS = 80;
        public const int ERROR_DIR_NOT_EMPTY = 145;
        public const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// The NT status of a Win32 error code.
        /// </summary>
        public static NtStatus ToNtStatus(int win32Error)
        {
            switch (win32Error)
            {
                case ERROR_SUCCESS:
                    return NtStatus.Success;
                case ERROR_FILE_NOT_FOUND:
                    return NtStatus.ObjectNameNotFound;
                case ERROR_PATH_NOT_FOUND:
                    return NtStatus.ObjectPathNotFound;
                case ERROR_ACCESS_DENIED:
                    return NtStatus.AccessDenied;
                case ERROR_SHARING_VIOLATION:
                    return NtStatus.SharingViolation;
                case ERROR_LOCK_VIOLATION:
                    return NtStatus.FileLockConflict;
                // Both "file exists" codes map to the same name-collision status.
                case ERROR_FILE_EXISTS:
                case ERROR_ALREADY_EXISTS:
                    return NtStatus.ObjectNameCollision;
                case ERROR_DIR_NOT_EMPTY:
                    return NtStatus.DirectoryNotEmpty;
                // Every code not listed, whatever its value, becomes the generic NtStatus.Error.
                default:
                    return NtStatus.Error;
            }
        }
    }
}
