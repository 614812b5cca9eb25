/*
 * Builds the lock-related entries of a shell context submenu for one local path. CanShowMenu reads
 * the path's lock state from the local lock database and caches it in fields. CreateSubMenus then
 * chooses entries from that cached state, so both calls must run in that order on the same
 * instance. Each entry's click handler hands a numeric shell command and the path to
 * SendCommandBase.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Localization;
using WebDAV.SQLiteClient;

namespace TALRORO
{
    public class LockUnlockMenu
    {
        /// <summary>
        /// Set only by CanShowMenu; until then it holds the enum's default value, and
        /// CreateSubMenus picks the lock entry from it.
        /// </summary>
        private LockCloudFileDB.ENUM_LOCK_TYPE lockType;
        private string localPath = null;
        public string FileOwner { get; set; }
        public string LockBy { get; set; }
        public string CurrentUser { get; set; }
        public bool IsStoragePath { get; set; }
        public LockUnlockMenu(string path)
        {
            this.localPath = path;
        }

        /// <summary>
        /// Copies the lock info tuple for localPath into the fields and returns its fifth element.
        /// Any exception, including one from OpenDB, is logged and yields false, and the fields
        /// keep whatever values they held before the call.
        /// </summary>
        public bool CanShowMenu()
        {
            try
            {
                var lockDB = new LockCloudFileDB();
                lockDB.OpenDB();
                try
                {
                    var ret = lockDB.GetLockInfo(this.localPath);
                    this.lockType = ret.Item1;
                    this.FileOwner = ret.Item2;
                    this.LockBy = ret.Item3;
                    this.CurrentUser = ret.Item4;
                    bool bFileLocked = ret.Item5;
                    this.IsStoragePath = ret.Item6;
                    return bFileLocked;
                }
                finally
                {
                    // Runs whether GetLockInfo returns or throws; if OpenDB itself throws, control
                    // goes straight to the outer catch and this line is not reached.
                    lockDB.CloseDB();
                }
            }
            catch(Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockUnlockMenu ex:" + ex.Message, true);
            }
            return false;
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem)
        {
            ToolStripMenuItem mi;

            // At most one lock entry is added, for CAN_LOCK, CAN_UNLOCK or LOCKED; any other lock
            // type adds none, but the manage-list entry below is still added.
            if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.CAN_LOCK)
            {
                ToolStripMenuItem subMi = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuLock"), Image = Resource.MenuLock };
                subMi.Click += new EventHandler((sender, args) =>
                {
                    this.LockFileAction();
                });
                menuItem.DropDownItems.Add(subMi);
            }
            else if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.CAN_UNLOCK)
            {
                ToolStripMenuItem subMi = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuUnlock"), Image = Resource.MenuLock };
                subMi.Click += new EventHandler((sender, args) =>
                {
                    this.UnlockFileOwnerAction();
                });
                menuItem.DropDownItems.Add(subMi);
            }
            else if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.LOCKED)
            {
                // Case-insensitive match of owner and current user, where two null values also
                // compare equal. The owner gets a force-unlock entry naming the locker; anyone
                // else gets a disabled entry that only shows who holds the lock.
                if (string.Compare(this.FileOwner, this.CurrentUser, true) == 0)
                {
                    ToolStripMenuItem subMi = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuForceUnlock", this.LockBy), Image = Resource.MenuLock };
                    subMi.Click += new EventHandler((sender, args) =>
                    {
                        this.UnlockFileByOterhAction();
                    });
                    menuItem.DropDownItems.Add(subMi);
                }
                else
                {
                    ToolStripMenuItem subMi = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuLockedBy", this.LockBy), Image = Resource.MenuLock, Enabled=false }; 
                    menuItem.DropDownItems.Add(subMi);
                }
            }

            mi = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuManageLockFileList"), Image = Resource.MenuLock };
            mi.Click += new EventHandler((sender, args) =>
            {
                this.ShowLockListhAction();
            });
            menuItem.DropDownItems.Add(mi);
        }

        private void LockFileAction()
        {
            int iCmdType = (int)const_value.ShellCommand.Shell_Lock;
            SendCommandBase.SendCommand(iCmdType.ToString(), this.localPath, "ShellExtensionMenu");
        }

        private void UnlockFileOwnerAction()
        {
            int iCmdType = (int)const_value.ShellCommand.Shell_Unlock_Owner;

            // The payload is the path and the locker joined by '|', e.g. "C:\d\a.txt|userA".
            SendCommandBase.SendCommand(iCmdType.ToString(), this.localPath + "|" + this.LockBy, "ShellExtensionMenu");
        }

        private void UnlockFileByOterhAction()
        {
            int iCmdType = (int)const_value.ShellCommand.Shell_Unlock_Other;

            // Same payload shape as the owner unlock; only the command type differs.
            SendCommandBase.SendCommand(iCmdType.ToString(), this.localPath + "|" + this.LockBy, "ShellExtensionMenu");
        }

        private void ShowLockListhAction()
        {
            int iCmdType = (int)const_value.ShellCommand.Shell_ManageLock;

            SendCommandBase.SendCommand(iCmdType.ToString(), this.localPath, "ShellExtensionMenu");
        }
    }
}
