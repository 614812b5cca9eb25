namespace WebDAVProxyCore.CommandHandler.Entity
{
    /// <summary>
    /// Outcome of a lock request: Result is true when the lock was taken; otherwise LockInfo, when set,
    /// is the lock that stands in the way.
    /// </summary>
    public class LockResult
    {
        public bool Result { get; set; }

        public LockInfo LockInfo { get; set; }
    }
}
