namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Named by an alias in LocalCache; holds no members of its own.
    /// </summary>
    public static class FSUtil
    {
    }
}
