/*
 * Outcomes of creating a folder: success, or why it failed.
 */
namespace WebDAVProxyCore.CommandHandler.Entity
{
    public enum EnumCreateDirResult
    {
        Successful,

        Conflict,

        SystemReserved,

        PermissionDenied,
    }
}
