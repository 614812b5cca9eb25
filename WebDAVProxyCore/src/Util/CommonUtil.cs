namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Imported with "using static" by the drive file system; holds no members of its own.
    /// </summary>
    public static class CommonUtil
    {
    }
}
