using System;

namespace WebDAVProxyCore.CommandHandler.Entity
{
    /// <summary>
    /// A WebDAV lock on one file: owner, token, type and scope, and when it was taken and for how long.
    /// </summary>
    public class LockInfo
    {
        private string lockType = "write";
        private string lockScope = "exclusive";

        public LockInfo()
        {
            LockToken = Guid.NewGuid().ToString("D");
            LockStartTime = DateTime.Now;
        }

        public string LockOwner { get; set; }

        public string LockToken { get; set; }

        public DateTime LockStartTime { get; set; }

        /// <summary>
        /// Lifetime in seconds from LockStartTime; 0 or less means the lock does not expire here.
        /// </summary>
        public int ExpirationInSecond { get; set; }

        /// <summary>
        /// "W" or the lower-case element name of the lock type ("write").
        /// </summary>
        public string LockType
        {
            get { return lockType; }
            set { lockType = value; }
        }

        /// <summary>
        /// "E"/"S" or the lower-case element name of the scope ("exclusive", "shared").
        /// </summary>
        public string LockScope
        {
            get { return lockScope; }
            set { lockScope = value; }
        }

        public string LockTypeFullName
        {
            get
            {
                if (string.IsNullOrEmpty(lockType) || string.Compare(lockType, "W", true) == 0)
                {
                    return "write";
                }
                return lockType.ToLower();
            }
        }

        public string LockScopeFullName
        {
            get
            {
                if (string.IsNullOrEmpty(lockScope) || string.Compare(lockScope, "E", true) == 0)
                {
                    return "exclusive";
                }
                if (string.Compare(lockScope, "S", true) == 0)
                {
                    return "shared";
                }
                return lockScope.ToLower();
            }
        }

        public bool IsExpired
        {
            get
            {
                if (ExpirationInSecond <= 0)
                {
                    return false;
                }
                return DateTime.Now > LockStartTime.AddSeconds(ExpirationInSecond);
            }
        }
    }
}
