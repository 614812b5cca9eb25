/*
 * Stand-in for the cloud server; not the real service.
 * Locks on files and folders, kept per owner path so that every user who reaches the file (as owner
 * or through a share) sees the same lock. LockUnlockFile.aspx takes action=lock|unlock, the path
 * (filePath, path or objPath), lockType, lockScope, duration in minutes and force=true (the owner of a
 * file may then remove another user's lock). Statuses: 27 already locked by the caller (its expiry is
 * renewed), 28 locked by another user, 29 not locked, 31 no such path; the lock's keys come with 0, 27
 * and 28.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudStub
{
    public partial class CloudServer
    {
        const int DefaultLockMinutes = 30;

        void MapLocks()
        {
            Map("/api/file/LockUnlockFile.aspx", LockUnlock);
            Map("/api/file/LockList.aspx", LockList);
            Map("/api/file/QueryLocksByClientApp.aspx", QueryLocks);
        }

        (string, object)[] LockRecord(FileLock l, Target t)
        {
            var owner = Store.GetUser(l.OwnerId);
            var n = Store.Get(l.OwnerId, l.Path);
            return new (string, object)[]
            {
                ("OBJPATH", t.ToClient(l.Path)), ("OBJNAME", n?.Name ?? ""), ("OBJOWNER", owner?.Name ?? ""),
                ("OBJLOCKTIME", l.Time), ("OBJEXPIREATIONTIME", l.Expires), ("OBJTYPE", n != null && n.IsFolder ? 0 : 1),
                ("OBJLOCKEDBY", Store.GetUser(l.LockedById)?.Name ?? ""), ("OBJOWNERNAME", owner?.Name ?? ""),
                ("OBJLOCKTYPE", l.Type), ("OBJLOCKSCROPE", l.Scope), ("LOCKTOKEN", l.Token), ("LOCKSTATUS", 1)
            };
        }

        Answer WithLock(Answer a, FileLock l, Target t)
        {
            foreach (var (k, v) in LockRecord(l, t)) a.Add(k, v);
            return a;
        }

        Answer LockUnlock(Req r)
        {
            var me = r.User;
            var t = Resolve(me, r.Any("filePath", "path", "objPath"));
            var n = NodeOf(t);
            if (n == null)
            {
                return Fail(31, "The path does not exist.");
            }
            var l = Store.FindLock(t.Owner.Id, t.Path);
            bool isLock = !string.Equals(r["action"], "unlock", StringComparison.OrdinalIgnoreCase);
            if (isLock)
            {
                if (t.Perm < PermEdit)
                {
                    return Fail(8, "No permission to lock this file.");
                }
                long minutes = r.Long(r.Has("duration") ? "duration" : "expiration");
                var expires = DateTime.UtcNow.AddMinutes(minutes > 0 ? minutes : DefaultLockMinutes);
                if (l != null && l.LockedById != me.Id)
                {
                    return WithLock(Fail(28, "The file is locked by another user."), l, t);
                }
                if (l != null)
                {
                    l.Expires = expires;
                    Store.Dirty = true;
                    return WithLock(Fail(27, "The file is already locked by you."), l, t);
                }
                l = new FileLock
                {
                    OwnerId = t.Owner.Id, LockedById = me.Id, Path = n.Path, Time = DateTime.UtcNow, Expires = expires,
                    Type = r.Has("lockType") ? r["lockType"] : "W", Scope = r.Has("lockScope") ? r["lockScope"] : "E",
                    Token = "opaquelocktoken:" + Guid.NewGuid()
                };
                Store.Data.Locks.Add(l);
                Store.Dirty = true;
                return WithLock(Ok(), l, t);
            }
            if (l == null)
            {
                return Fail(29, "The file is not locked.");
            }
            if (l.LockedById != me.Id && !(r.Flag("force") && t.Owner.Id == me.Id))
            {
                return WithLock(Fail(28, "The file is locked by another user."), l, t);
            }
            Store.Data.Locks.Remove(l);
            Store.Dirty = true;
            return Ok();
        }

        /// <summary>The locks on the items of a folder, or of all below it with isRecursive=true.</summary>
        Answer LockList(Req r)
        {
            var t = Resolve(r.User, r["parentPath"]);
            if (t == null)
            {
                return Fail(2, "The folder does not exist.");
            }
            if (t.Virtual)
            {
                return Ok();
            }
            bool deep = r.Flag("isRecursive");
            Store.FindLock(0, "");   // drops expired locks
            var recs = Store.Data.Locks
                .Where(l => l.OwnerId == t.Owner.Id && (deep ? Store.IsUnder(l.Path, t.Path, false) : l.Path != "\\" && string.Equals(Store.Parent(l.Path), t.Path, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(l => l.Path, StringComparer.OrdinalIgnoreCase).Select(l => LockRecord(l, t)).ToList();
            return Ok().AddList(recs);
        }

        /// <summary>For each path of ObjPaths ("a|b|"): LOCKSTATUS 1 when locked, 0 when not.</summary>
        Answer QueryLocks(Req r)
        {
            var recs = new List<(string, object)[]>();
            foreach (var p in r["ObjPaths"].Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var t = Resolve(r.User, p);
                var l = t == null || t.Virtual ? null : Store.FindLock(t.Owner.Id, t.Path);
                recs.Add(new (string, object)[] { ("OBJPATH", p), ("LOCKSTATUS", l == null ? 0 : 1), ("OBJLOCKEDBY", l == null ? "" : Store.GetUser(l.LockedById)?.Name ?? "") });
            }
            return Ok().AddList(recs);
        }
    }
}
