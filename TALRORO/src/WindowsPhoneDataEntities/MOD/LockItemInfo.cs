/*
 * A plain record of a lock on one object: its name, path, type and owner, who holds the lock, the
 * lock type and scope, lock and expiry times, and a lock token. It raises no change notifications,
 * and each property simply wraps its field.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

using System;


public class LockItemInfo
{

    private string objName;

    private string objPath;

    private string objOwner;

    private string objType;

    private string objLockedBy;

    private string objOwnerName;

    // WebDAV:LockType   
    private string objLockType;

    // WebDAV:LockScope
    private string objLockScope;

    private DateTime objLockTime;

    private DateTime objExpirationTime;

    public string ObjName { get { return objName; } set { objName = value; } }

    public string ObjPath { get { return objPath; } set { objPath = value; } }

    public string ObjOwner { get { return objOwner; } set { objOwner = value; } }

    public string ObjType { get { return objType; } set { objType = value; } }

    public string ObjLockedBy { get { return objLockedBy; } set { objLockedBy = value; } }

    public string ObjOwnerName { get { return objOwnerName; } set { objOwnerName = value; } }

    public string ObjLockType { get { return objLockType; } set { objLockType = value; } }

    public string ObjLockScope { get { return objLockScope; } set { objLockScope = value; } }

    public DateTime ObjLockTime { get { return objLockTime; } set { objLockTime = value; } }

    public DateTime ObjExpirationTime { get { return objExpirationTime; } set { objExpirationTime = value; } }

    public string LockToken { get; set; }

    /// <summary>
    /// Starts at 1 and backs LockStatus, so a write through the public field or through the
    /// property is seen by both.
    /// </summary>
    public int lockStatus = 1;

    public int LockStatus { get { return lockStatus; } set { lockStatus = value; } }


}
